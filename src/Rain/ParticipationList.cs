using System;
using System.Collections.Generic;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// 签到名单和点名记录。The service's thread adds students and called-list pages while the
    /// overlay reads them, so every member locks.
    /// </summary>
    public class ParticipationList
    {
        private readonly List<StudentInfo> students = new List<StudentInfo>();

        // uids of the students called, the latest first
        private readonly List<int> called = new List<int>();

        private readonly Random random = new Random();

        // 已签到人数
        public int Count
        {
            get { lock (students) return students.Count; }
        }

        /// <summary>
        /// A student who signs in again replaces the earlier entry.
        /// </summary>
        public void Add(StudentInfo s)
        {
            lock (students)
            {
                students.RemoveAll(x => x.UID == s.UID);
                students.Add(s);
            }
        }

        public bool SignedIn(int uid)
        {
            return GetCardByUID(uid) != null;
        }

        public StudentInfo GetCardByUID(int uid)
        {
            lock (students)
            {
                return students.Find(x => x.UID == uid);
            }
        }

        /// <summary>
        /// 随机点名：a random signed-in student who has not been called yet; once everyone has
        /// been called, any signed-in student. Null when nobody has signed in.
        /// </summary>
        public StudentInfo GetNextCard()
        {
            lock (students)
            {
                List<StudentInfo> candidates = students.FindAll(x => !called.Contains(x.UID));
                if (candidates.Count == 0)
                {
                    candidates = students;
                }
                if (candidates.Count == 0)
                {
                    return null;
                }
                return candidates[random.Next(candidates.Count)];
            }
        }

        // 记录被点到的学生
        public void RollCall(int uid)
        {
            lock (students)
            {
                called.Remove(uid);
                called.Insert(0, uid);
            }
        }

        /// <summary>
        /// The latest called students who are signed in, at most count of them.
        /// </summary>
        public List<StudentInfo> GetCalledListTop(int count)
        {
            List<StudentInfo> top = new List<StudentInfo>();
            lock (students)
            {
                foreach (int uid in called)
                {
                    if (top.Count >= count)
                    {
                        break;
                    }
                    StudentInfo s = students.Find(x => x.UID == uid);
                    if (s != null)
                    {
                        top.Add(s);
                    }
                }
            }
            return top;
        }

        // Set by StartUpdateList: page 0 of the service's answer replaces the called list held.
        private bool replaceOnFirstPage;

        /// <summary>
        /// The service's pages of the called list are asked for again: the list held stays (the
        /// roll-call screen shows it meanwhile) until page 0 of the answer replaces it.
        /// </summary>
        public void StartUpdateList()
        {
            lock (students)
            {
                replaceOnFirstPage = true;
            }
        }

        /// <summary>
        /// One page of the service's called list, the latest first: its uids follow those held
        /// (a uid held already stays where it is). While count says more entries follow this
        /// page, the next page is asked for.
        /// </summary>
        public void UpdateCalledList(int count, int page, int size, List<int> uids)
        {
            lock (students)
            {
                if (page == 0 && replaceOnFirstPage)
                {
                    called.Clear();
                    replaceOnFirstPage = false;
                }
                foreach (int uid in uids)
                {
                    if (!called.Contains(uid))
                    {
                        called.Add(uid);
                    }
                }
            }
            if ((page + 1) * size < count)
            {
                RequestCalledPage(page + 1, size);
            }
        }

        private void RequestCalledPage(int page, int size)
        {
            SignInList.CalledList(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID(), page, size);
        }
    }
}
