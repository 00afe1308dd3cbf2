using System.Collections.Generic;
using Rain.Data;
using EvdeTix;

namespace Rain
{
    /// <summary>
    /// One folder of the teacher's papers: its sub-folders, quizzes and papers. -1 asks for the
    /// root folder.
    /// </summary>
    public class PaperDirectRet : RainDataRet
    {
        // The three lists stay empty, not null, when the call fails.
        public List<Folder> directory = new List<Folder>();

        public List<Quiz> quizzes = new List<Quiz>();

        public List<Paper> papers = new List<Paper>();

        public void GetPaperQuizDirect(int id)
        {
            RainUser user = Globals.ThisAddIn.ActiveUser;
            Populate(EvdeTix.Utils.PostJSON("/api/quiz/paper_quiz_directory_pc", new { user_id = user.UserID, token = user.Auth, version = "1.3", language = ResourcesManager.CurrentUsedCultureName, directory_id = id }));
        }

        public class Folder
        {
            public int id;

            public string title;

            // 文件数
            public int count;

            public string update_time;
        }

        public class Quiz
        {
            public int id;

            public string title;

            public string publish_time;

            // 是否已收卷
            public bool quiz_end;
        }

        public class Paper
        {
            public int id;

            public string title;

            public string create_time;
        }
    }
}
