namespace Rain.Video
{
    /// <summary>
    /// The reply of /api/XTVideoInfo: the video's id and the address it plays from.
    /// </summary>
    public class MOOCVideo
    {
        public int ID { get; set; }

        public string URL { get; set; }
    }
}
