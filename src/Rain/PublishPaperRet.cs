using System;
using Rain.Data;
using EvdeTix;

namespace Rain
{
    /// <summary>
    /// Publishes a paper as a quiz of the active lesson.
    /// </summary>
    public class PublishPaperRet : RainDataRet
    {
        // 新问卷的ID
        public int quiz_id;

        /// <summary>
        /// On success the paper becomes that quiz (Quiz_id, published now) and keeps its Paper_id.
        /// </summary>
        public bool SendQuiz(ref PaperQuizInfo paper)
        {
            RainUser user = Globals.ThisAddIn.ActiveUser;
            if (Populate(EvdeTix.Utils.PostJSON("/api/quiz/publish_paper_pc", new { user_id = user.UserID, token = user.Auth, version = "1.3", language = ResourcesManager.CurrentUsedCultureName, lesson_id = Globals.ThisAddIn.ActiveLesson.ID, paper_id = paper.Paper_id }))
                && quiz_id > 0)
            {
                paper.IsPaper = false;
                paper.Quiz_id = quiz_id;
                paper.QuizTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                paper.Time = paper.QuizTime;
                return true;
            }
            return false;
        }
    }
}
