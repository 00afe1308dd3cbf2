using System.Collections.Generic;
using Rain.Data;
using EvdeTix;

namespace Rain
{
    /// <summary>
    /// The quizzes published in the active lesson and the papers still to send, filled in place
    /// from the service reply.
    /// </summary>
    public class PaperRet : RainDataRet
    {
        // Both lists stay empty, not null, when the call fails.
        public QuizData Quiz_data = new QuizData();

        public void GetLessonQuizList()
        {
            RainUser user = Globals.ThisAddIn.ActiveUser;
            // A quiz's QuizTime sets its LocalPublishTime as it is read.
            Populate(EvdeTix.Utils.PostJSON("/api/quiz/lesson_quiz_list_pc", new { user_id = user.UserID, token = user.Auth, version = "1.3", language = ResourcesManager.CurrentUsedCultureName, lesson_id = Globals.ThisAddIn.ActiveLesson.ID }));
        }

        public class QuizData
        {
            public List<PaperQuizInfo> Paper_list = new List<PaperQuizInfo>();

            public List<PaperQuizInfo> Quiz_list = new List<PaperQuizInfo>();
        }
    }
}
