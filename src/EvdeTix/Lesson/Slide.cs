/*
 * One slide of a presentation, with its shapes and an optional problem. Only Doubt_Count raises
 * PropertyChanged, so a bound view updates when the count changes, while the other members are
 * read as they were set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Rain.Data.Lesson;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// One slide of the presentation; Doubt_Count changes while the thumbnails show it.
    /// </summary>
    public class Slide : INotifyPropertyChanged
    {
        private int doubt_Count;

        public int SlideID { get; set; }

        // 第几页，从1开始
        public int SlideIndex { get; set; }

        public List<Shape> Shapes { get; set; } = new List<Shape>();

        // 本页的题目，没有则为null
        public RainProblem Problem { get; set; }

        // 学生“不懂”的次数
        public int Doubt_Count
        {
            get { return doubt_Count; }
            set
            {
                // Raising only on a real change keeps a repeated equal count from notifying the
                // bindings again.
                if (value != doubt_Count)
                {
                    doubt_Count = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Doubt_Count"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
