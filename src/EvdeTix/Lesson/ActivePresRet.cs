using System.Collections.Generic;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// The add-in's presentation message ("fullname", "presentation", "slideinfos"), populated
    /// from the whole message. The presentation starts out belonging to the given lesson.
    /// </summary>
    public class ActivePresRet
    {
        public ActivePresRet(RainLesson lesson)
        {
            presentation = new RainPresentation();
            if (lesson != null)
            {
                presentation.LessonID = lesson.ID;
            }
        }

        // 课件文件全名
        public string fullname;

        public RainPresentation presentation;

        public List<Slide> slideinfos = new List<Slide>();
    }
}
