/*
 * A view model for one sent paper's results that notifies on change. Each setter stores a
 * different value and raises PropertyChanged named after its property; writing the value already
 * held raises nothing. Handlers run synchronously on whichever thread did the write. Unlike
 * PaperQuizInfo, setting PublishTime doesn't touch LocalPublishTime, so a caller sets both.
 */
using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// Result state of a sent paper (quiz): whether it has scores, nobody has turned it in, it is
    /// collected or failed to load; its deadline and publish time ("yyyy-MM-dd HH:mm:ss"), the local
    /// publish time, the time running since then and the final duration. Written from pool threads.
    /// </summary>
    public class PaperResVM : INotifyPropertyChanged
    {
        /// <summary>
        /// HasResult, NoTurnin, IsCollected and Failed are independent flags: no setter here
        /// changes another, so the writer keeps them consistent.
        /// </summary>
        private bool hasResult;
        public bool HasResult
        {
            get { return hasResult; }
            set
            {
                if (value != hasResult)
                {
                    hasResult = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("HasResult"));
                }
            }
        }

        private bool noTurnin;
        public bool NoTurnin
        {
            get { return noTurnin; }
            set
            {
                if (value != noTurnin)
                {
                    noTurnin = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("NoTurnin"));
                }
            }
        }

        private bool isCollected;
        public bool IsCollected
        {
            get { return isCollected; }
            set
            {
                if (value != isCollected)
                {
                    isCollected = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCollected"));
                }
            }
        }

        /// <summary>
        /// Deadline and PublishTime are kept as text and compared by value; nothing here parses
        /// them.
        /// </summary>
        private string deadline;
        public string Deadline
        {
            get { return deadline; }
            set
            {
                if (value != deadline)
                {
                    deadline = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Deadline"));
                }
            }
        }

        private string publishTime;
        public string PublishTime
        {
            get { return publishTime; }
            set
            {
                if (value != publishTime)
                {
                    publishTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("PublishTime"));
                }
            }
        }

        /// <summary>
        /// Starts at default(DateTime), the minimum value, so setting that value first raises no
        /// notification.
        /// </summary>
        private System.DateTime localPublishTime;
        public System.DateTime LocalPublishTime
        {
            get { return localPublishTime; }
            set
            {
                if (value != localPublishTime)
                {
                    localPublishTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("LocalPublishTime"));
                }
            }
        }

        private bool failed;
        public bool Failed
        {
            get { return failed; }
            set
            {
                if (value != failed)
                {
                    failed = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Failed"));
                }
            }
        }

        /// <summary>
        /// CDTime and Duration are display text that callers compute and write; this class only
        /// stores them and notifies.
        /// </summary>
        private string cdTime;
        public string CDTime
        {
            get { return cdTime; }
            set
            {
                if (value != cdTime)
                {
                    cdTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CDTime"));
                }
            }
        }

        private string duration;
        public string Duration
        {
            get { return duration; }
            set
            {
                if (value != duration)
                {
                    duration = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Duration"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The null-conditional call reads the event delegate once, so it doesn't call a
            // delegate that became null after the check.
            PropertyChanged?.Invoke(this, e);
        }
    }
}
