using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// One row of the paper/quiz browser: a folder when IsFolder, a paper when IsPaper, else a
    /// published quiz. Time is the display time whatever the kind.
    /// </summary>
    public class PaperQuizInfo : INotifyPropertyChanged
    {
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

        public bool IsPaper { get { return isPaper; } set { Set(ref isPaper, value, "IsPaper"); } }

        public bool IsFolder { get { return isFolder; } set { Set(ref isFolder, value, "IsFolder"); } }

        public int Quiz_id { get { return quiz_id; } set { Set(ref quiz_id, value, "Quiz_id"); } }

        public int Paper_id { get { return paper_id; } set { Set(ref paper_id, value, "Paper_id"); } }

        // 文件夹ID
        public int Direct_id { get { return direct_id; } set { Set(ref direct_id, value, "Direct_id"); } }

        public string Time { get { return time; } set { Set(ref time, value, "Time"); } }

        public string UpdateTime { get { return updateTime; } set { Set(ref updateTime, value, "UpdateTime"); } }

        /// <summary>
        /// The publish time as text; the elapsed time counts from it, taken as local, so setting
        /// it sets LocalPublishTime when it reads as a time.
        /// </summary>
        public string QuizTime
        {
            get { return quizTime; }
            set
            {
                Set(ref quizTime, value, "QuizTime");
                DateTime publishTime;
                if (DateTime.TryParse(value, out publishTime))
                {
                    LocalPublishTime = publishTime;
                }
            }
        }

        public string PaperTime { get { return paperTime; } set { Set(ref paperTime, value, "PaperTime"); } }

        // 文件夹内的文件数
        public int FileNum { get { return fileNum; } set { Set(ref fileNum, value, "FileNum"); } }

        public string Title { get { return title; } set { Set(ref title, value, "Title"); } }

        // 问卷是否已收取
        public bool IsCollected { get { return isCollected; } set { Set(ref isCollected, value, "IsCollected"); } }

        public DateTime LocalPublishTime { get { return localPublishTime; } set { Set(ref localPublishTime, value, "LocalPublishTime"); } }

        // 已发布时长的显示
        public string CDTime { get { return cdTime; } set { Set(ref cdTime, value, "CDTime"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string name)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
