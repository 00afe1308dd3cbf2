// Stand-in for the live-broadcast host (screen and microphone capture and the stream push to the
// service), which these machines lack. It keeps only the broadcast's state and volume, for
// EvdeTix.LiveForm; nothing is captured or sent.
namespace LiveCast
{
    public class LiveCastHost
    {
        public bool IsLive { get; private set; }

        /// <summary>0..100</summary>
        public int Volume { get; private set; } = 100;

        public bool Start(int lessonId)
        {
            if (IsLive)
                return false;
            IsLive = true;
            return true;
        }

        public bool Stop()
        {
            if (!IsLive)
                return false;
            IsLive = false;
            return true;
        }

        public bool SetVolume(int volume)
        {
            Volume = volume;
            return true;
        }
    }
}
