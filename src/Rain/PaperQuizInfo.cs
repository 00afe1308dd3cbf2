/*
 * A row model that notifies on change, for the paper and quiz browser. Each setter stores a
 * different value and raises PropertyChanged with its own property's name, so bindings refresh;
 * writing the value already held raises nothing. QuizTime is the only setter with a side effect:
 * text that parses as a date also writes LocalPublishTime, which raises its own notification.
 * Nothing here computes CDTime or Time; whoever fills the row writes them.
 */
using System;
using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// One row of the paper/quiz browser: a folder when IsFolder, a paper when IsPaper, else a
    /// published quiz. Time is the display time whatever the kind.
    /// </summary>
    public class PaperQuizInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields of the properties below; in this class each is written only in its
        /// setter, so no change skips its notification.
        /// </summary>
        private bool isPaper;
        private bool isFolder;
        private int quiz_id;
        private int paper_id;
        private int direct_id;
        private string time;
        private string updateTime;
        private string quizTime;
        private string paperTime;
        private int fileNum;
        private string title;
        private bool isCollected;
        private DateTime localPublishTime;
        private string cdTime;

        /// <summary>
        /// IsPaper and IsFolder are independent flags that don't clear each other, so whoever fills
        /// the row sets the one it means.
        /// </summary>
        public bool IsPaper
        {
            get
            {
                return isPaper;
            }
            set
            {
                if (value != isPaper)
                {
                    isPaper = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsPaper"));
                }
            }
        }

        public bool IsFolder
        {
            get
            {
                return isFolder;
            }
            set
            {
                if (value != isFolder)
                {
                    isFolder = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsFolder"));
                }
            }
        }

        /// <summary>
        /// Only the id matching the row's kind is filled; the others keep the int default of 0.
        /// </summary>
        public int Quiz_id
        {
            get
            {
                return quiz_id;
            }
            set
            {
                if (value != quiz_id)
                {
                    quiz_id = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Quiz_id"));
                }
            }
        }

        public int Paper_id
        {
            get
            {
                return paper_id;
            }
            set
            {
                if (value != paper_id)
                {
                    paper_id = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Paper_id"));
                }
            }
        }

        // 文件夹ID
        public int Direct_id
        {
            get
            {
                return direct_id;
            }
            set
            {
                if (value != direct_id)
                {
                    direct_id = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Direct_id"));
                }
            }
        }

        /// <summary>
        /// Time is separate text: setting QuizTime, PaperTime or UpdateTime doesn't copy into it.
        /// </summary>
        public string Time
        {
            get
            {
                return time;
            }
            set
            {
                // String != compares by value, so setting equal text again raises nothing, while
                // going from null to an empty string counts as a change.
                if (value != time)
                {
                    time = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Time"));
                }
            }
        }

        public string UpdateTime
        {
            get
            {
                return updateTime;
            }
            set
            {
                if (value != updateTime)
                {
                    updateTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("UpdateTime"));
                }
            }
        }

        /// <summary>
        /// The publish time as text; the elapsed time counts from it, taken as local, so setting
        /// it sets LocalPublishTime when it reads as a time.
        /// </summary>
        public string QuizTime
        {
            get
            {
                return quizTime;
            }
            set
            {
                if (value != quizTime)
                {
                    quizTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("QuizTime"));
                }
                // The parse runs even when the text is unchanged, so setting the same text again
                // still offers LocalPublishTime a value. Text that fails to parse, such as null or
                // an empty string, leaves the earlier LocalPublishTime as it was.
                DateTime publishTime;
                // TryParse reads the text with the current thread's culture, so the text's date
                // format must suit that culture to be taken.
                if (DateTime.TryParse(value, out publishTime))
                {
                    // The LocalPublishTime setter compares DateTimes by ticks, so reparsing the
                    // same text raises no second notification.
                    LocalPublishTime = publishTime;
                }
            }
        }

        public string PaperTime
        {
            get
            {
                return paperTime;
            }
            set
            {
                if (value != paperTime)
                {
                    paperTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("PaperTime"));
                }
            }
        }

        // 文件夹内的文件数
        public int FileNum
        {
            get
            {
                return fileNum;
            }
            set
            {
                if (value != fileNum)
                {
                    fileNum = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("FileNum"));
                }
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (value != title)
                {
                    title = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Title"));
                }
            }
        }

        // 问卷是否已收取
        public bool IsCollected
        {
            get
            {
                return isCollected;
            }
            set
            {
                if (value != isCollected)
                {
                    isCollected = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCollected"));
                }
            }
        }

        public DateTime LocalPublishTime
        {
            get
            {
                return localPublishTime;
            }
            set
            {
                // DateTime equality looks at ticks only, not Kind, so the same instant marked with
                // another Kind counts as unchanged.
                if (value != localPublishTime)
                {
                    localPublishTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("LocalPublishTime"));
                }
            }
        }

        // 已发布时长的显示
        public string CDTime
        {
            get
            {
                return cdTime;
            }
            set
            {
                if (value != cdTime)
                {
                    cdTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CDTime"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public, so a caller can also raise a notification itself; with no subscriber nothing
        /// happens.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
