/*
 * Holds the paper and quiz listings for the current lesson as id-keyed dictionaries, plus
 * observable lists for display. GetLessonQuizList and GetPaperQuizDirectory rebuild PathList from
 * fresh server results, and UpdatePaperQuizDirectory fills PaperQuizList with one folder's
 * contents. UpdateLessonQuizList merges the dictionaries already held with a fresh lesson list
 * from the server. SendQuiz, QuizSended and QuizCollected move a paper over to the quiz set once
 * it is published and flag collected quizzes. PaperDic and QuizDic are shared by all these calls,
 * so entries persist from one call to the next until a Get method clears them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Rain
{
    public class PaperManager
    {
        //测试记录值用
        public Dictionary<int, PaperQuizInfo> PaperDic;
        //用来存放与Quiz文件夹目录
        public Dictionary<int, PaperQuizInfo> QuizDic;
        //当前路径层级记录，不区分是试卷还是Quiz
        public Dictionary<int, PaperQuizInfo> PathDic;
        //当前路径 显示列表值
        public ObservableCollection<PaperQuizInfo> PathList;
        //用来存放与Paper Quiz文件夹目录
        public ObservableCollection<PaperQuizInfo> PaperQuizList;

        public PaperManager()
        {
            PathList = new ObservableCollection<PaperQuizInfo>();
            PaperQuizList = new ObservableCollection<PaperQuizInfo>();
            PaperDic = new Dictionary<int, PaperQuizInfo>();
            QuizDic = new Dictionary<int, PaperQuizInfo>();
            PathDic = new Dictionary<int, PaperQuizInfo>();
        }

        /// <summary>
        /// 往期试卷目录
        /// </summary>
        public void GetLessonQuizList()
        {
            // PathDic is left as it is here; only the directory view rebuilds it.
            PathList.Clear();
            PaperDic.Clear();
            QuizDic.Clear();
           PaperRet paper = new PaperRet();
           paper.GetLessonQuizList();
            // PathList gets all quizzes first, then all papers, and IsPaper is set according to
            // which server list an entry came from. Dictionary.Add throws on a repeated id within
            // one list.
            List<PaperQuizInfo> paperList = paper.Quiz_data.Paper_list;
            List<PaperQuizInfo> quizList = paper.Quiz_data.Quiz_list;
            for (int i = 0; i < quizList.Count; i++)
            {
                quizList[i].IsPaper = false;
                QuizDic.Add(quizList[i].Quiz_id,quizList[i]);
                PathList.Add(quizList[i]);
            }
            for (int i = 0; i < paperList.Count; i++)
            {
                paperList[i].IsPaper = true;
                PaperDic.Add(paperList[i].Paper_id, paperList[i]);
                PathList.Add(paperList[i]);
            }
        }

        /// <summary>
        /// 试卷目录
        /// </summary>
        public void GetPaperQuizDirectory()
        {
            PathList.Clear();
            PaperDic.Clear();
            QuizDic.Clear();
            PathDic.Clear();
            PaperDirectRet paper = new PaperDirectRet();
            // -1 is sent for this top-level listing, whereas UpdatePaperQuizDirectory passes a
            // folder id.
            paper.GetPaperQuizDirect(-1);
            for (int i = 0; i < paper.directory.Count; i++)
            {
                PaperQuizInfo pq = new PaperQuizInfo();
                pq.IsFolder = true;
                pq.IsPaper = false;
                // Each entry copies its timestamp into the generic Time and into its type-specific
                // field. PathList ends up ordered as folders, then quizzes, then papers, and each
                // kind is also indexed in its own dictionary.
                pq.Time = paper.directory[i].update_time;
                pq.UpdateTime = paper.directory[i].update_time;
                pq.FileNum = paper.directory[i].count;
                pq.Title = paper.directory[i].title;
                pq.Direct_id = paper.directory[i].id;
                PathDic.Add(pq.Direct_id, pq);
                 PathList.Add(pq);
            }
            for (int i = 0; i < paper.quizzes.Count; i++)
            {
                PaperQuizInfo quiz = new PaperQuizInfo();
                quiz.IsFolder = false;
                quiz.IsPaper = false;
                 quiz.Time = paper.quizzes[i].publish_time;
                quiz.QuizTime = paper.quizzes[i].publish_time;
                quiz.Title = paper.quizzes[i].title;
                quiz.Quiz_id = paper.quizzes[i].id;
                // IsCollected comes from the server's quiz_end flag.
                quiz.IsCollected = paper.quizzes[i].quiz_end;
                QuizDic.Add(quiz.Quiz_id, quiz);
                PathList.Add(quiz);

            }
            for (int i = 0; i < paper.papers.Count; i++)
            {
                PaperQuizInfo pq = new PaperQuizInfo();
                pq.IsFolder = false;
                pq.IsPaper = true;
                pq.Time = paper.papers[i].create_time;
                pq.PaperTime = paper.papers[i].create_time;
                pq.Title = paper.papers[i].title;
                pq.Paper_id = paper.papers[i].id;
                PaperDic.Add(pq.Paper_id, pq);
                PathList.Add(pq);

            }
        }

        public void UpdatePaperQuizDirectory(int id)
        {
            // Only the folder list is reset. The dictionaries keep earlier entries, and on an id
            // clash the entry already held wins, while PaperQuizList still shows the newly built
            // object.
            PaperQuizList.Clear();
            PaperDirectRet paper = new PaperDirectRet();
            paper.GetPaperQuizDirect(id);
            for (int i = 0; i < paper.quizzes.Count; i++)
            {
                PaperQuizInfo quiz = new PaperQuizInfo();
                quiz.IsFolder = false;
                quiz.IsPaper = false;
                quiz.Time = paper.quizzes[i].publish_time;
                quiz.QuizTime = paper.quizzes[i].publish_time;
                quiz.Title = paper.quizzes[i].title;
                quiz.Quiz_id = paper.quizzes[i].id;
                quiz.IsCollected = paper.quizzes[i].quiz_end;
                if (!QuizDic.ContainsKey(quiz.Quiz_id))
                {
                    QuizDic.Add(quiz.Quiz_id, quiz);
                }
                PaperQuizList.Add(quiz);
            }
            for (int i = 0; i < paper.papers.Count; i++)
            {
                PaperQuizInfo pq = new PaperQuizInfo();
                pq.IsFolder = false;
                pq.IsPaper = true;
                pq.Time = paper.papers[i].create_time;
                pq.PaperTime = paper.papers[i].create_time;
                pq.Title = paper.papers[i].title;
                pq.Paper_id = paper.papers[i].id;
                if (!PaperDic.ContainsKey(pq.Paper_id))
                {
                    PaperDic.Add(pq.Paper_id, pq);
                }
                PaperQuizList.Add(pq);
            }
        }

        public void UpdateLessonQuizList()
        {
            PathList.Clear();
            // Any paper that a held quiz was published from (the quiz's Paper_id) is treated as
            // already published and dropped; PathList becomes quizzes followed by the remaining papers.
            for (int i = 0; i < QuizDic.Count; i++)
            {
                // ElementAt walks the dictionary's enumeration order, so PathList keeps quizzes in
                // the order they were added.
                PathList.Add(QuizDic.ElementAt(i).Value);
                if (PaperDic.ContainsKey(QuizDic.ElementAt(i).Value.Paper_id))
                {
                    PaperDic.Remove(QuizDic.ElementAt(i).Value.Paper_id);
                }
            }
            for (int i = 0; i < PaperDic.Count; i++)
            {
                PathList.Add(PaperDic.ElementAt(i).Value);
            }
            // New quizzes from the server are inserted at QuizDic.Count - 1, which is directly
            // after the quizzes already listed. For example, with 3 quizzes held, a fourth is
            // inserted at index 3, ahead of the first paper.
            PaperRet paper = new PaperRet();
            paper.GetLessonQuizList();
            for (int i = 0; i < paper.Quiz_data.Quiz_list.Count; i++)
            {
                if (!QuizDic.ContainsKey(paper.Quiz_data.Quiz_list[i].Quiz_id))
                {
                    QuizDic.Add(paper.Quiz_data.Quiz_list[i].Quiz_id, paper.Quiz_data.Quiz_list[i]);
                    PathList.Insert( QuizDic.Count - 1, paper.Quiz_data.Quiz_list[i]);
                }
            }
            // Papers missing from the server list are removed from both PathList and PaperDic. The
            // i-- compensates for the removal, so the next paper now sitting at index i is not
            // skipped.
            for (int i = 0; i < PaperDic.Count; i++)
            {
                KeyValuePair<int, PaperQuizInfo> p = PaperDic.ElementAt(i);
                bool isfind = false;
                for (int m = 0; m < paper.Quiz_data.Paper_list.Count; m++)
                {
                    if (paper.Quiz_data.Paper_list[m].Paper_id == p.Key)
                    {
                        isfind = true;
                        break;
                    }
                }
                if (!isfind)
                {
                    RemovePaper(p.Key);
                    PaperDic.Remove(p.Key);
                    i--;
                }
            }
        }

        private void RemovePaper(int id)
        {
            for (int i = 0; i < PathList.Count; i++)
            {
                // Only the first paper entry of PathList with that Paper_id is removed; a quiz
                // published from it keeps the id too and stays.
                if (PathList[i].IsPaper && PathList[i].Paper_id == id)
                {
                    PathList.RemoveAt(i);
                    return;
                }
            }
        }

        public bool SendQuiz(ref PaperQuizInfo paper)
        {
            // PublishPaperRet receives the paper by ref and may update it. On success the entry is
            // moved from PaperDic to QuizDic under its Quiz_id; PathList is not touched.
            PublishPaperRet publish = new PublishPaperRet();
            if (publish.SendQuiz(ref paper))
            {
                if (PaperDic.ContainsKey(paper.Paper_id))
                {
                    PaperDic.Remove(paper.Paper_id);
                }
                if (!QuizDic.ContainsKey(paper.Quiz_id))
                {
                    QuizDic.Add(paper.Quiz_id,paper);
                }
                return true;
            }
            return false;
        }

        public void QuizSended(QuizNew quiz)
        {
            // The paper entry is dropped from PaperDic whenever it is known. It is reused as the
            // quiz entry, with IsPaper cleared, only when that quiz id is not yet held. The
            // publish time is converted to local time, for example "2024-03-05 14:07:09" in
            // yyyy-MM-dd HH:mm:ss form.
            PaperQuizInfo info = null;
            if (PaperDic.ContainsKey(quiz.Paperid))
            {
                info = PaperDic[quiz.Paperid];
                PaperDic.Remove(quiz.Paperid);
            }
            if (!QuizDic.ContainsKey(quiz.Quiz)&&info!=null)
            {
                info.IsPaper = false;
                info.Quiz_id = quiz.Quiz;
                info.QuizTime = quiz.PublishTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                info.LocalPublishTime = quiz.PublishTime.ToLocalTime();
                QuizDic.Add(info.Quiz_id, info);
            }
        }

        public void QuizCollected(int quizid)
        {
            // Unknown quiz ids are ignored.
            if (QuizDic.ContainsKey(quizid))
            {
                QuizDic[quizid].IsCollected = true;
            }
        }
    }
}
