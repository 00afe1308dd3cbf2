using System.Collections.Generic;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// The presentation shown in the lesson (App.ActivePres); Slides is 0-based while slide
    /// indexes are 1-based.
    /// </summary>
    public class RainPresentation
    {
        public int? PresentationID { get; set; }

        public int LessonID { get; set; }

        public List<Slide> Slides { get; set; } = new List<Slide>();

        // The slide size in points, as the add-in sends it; the overlay scales slide positions by it.
        public double SlideWidth { get; set; }

        public double SlideHeight { get; set; }

        // 课件数据是否已全部上传
        public bool DataCompleted { get; set; }
    }
}
