using System.Collections.Generic;
using Rain.Data;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// The reply of /api/show_teacher_ppt: each slide's id with its doubt count.
    /// </summary>
    public class PresentationInfoRet : RainRet
    {
        public List<LessonSlide> LessonSlides;

        public class LessonSlide
        {
            public int ID { get; set; }

            public int Doubt_Count { get; set; }
        }
    }
}
