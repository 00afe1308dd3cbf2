using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rain.Data;
using EvdeTix;

namespace Rain
{
    /// <summary>
    /// 课堂讨论（投稿）管理：一节课的投稿列表，新投稿在前
    /// </summary>
    public class PostManager
    {
        private readonly int lessonId;

        // Filled in place, so a list bound to it shows each refresh.
        public ObservableCollection<PostInfo> PostList = new ObservableCollection<PostInfo>();

        // 是否显示投稿人的头像和名字
        public bool ShowProfile;

        public PostManager(int lessonId)
        {
            this.lessonId = lessonId;
        }

        /// <summary>
        /// Refreshes PostList from the service. Given a postid that the list already holds,
        /// nothing is fetched.
        /// </summary>
        public void GetPostList(int postid = -1)
        {
            if (postid >= 0 && GetSelectedIndex(postid) >= 0)
            {
                return;
            }
            List<PostInfo> posts = RequestPostList();
            if (posts != null)
            {
                PostList.Clear();
                foreach (PostInfo post in posts)
                {
                    PostList.Add(post);
                }
            }
        }

        public int GetSelectedIndex(int postid)
        {
            for (int i = 0; i < PostList.Count; i++)
            {
                if (PostList[i].ID == postid)
                {
                    return i;
                }
            }
            return -1;
        }

        // 标记投稿是否已推送给全体学生
        public void PostSend(int postid, bool issend)
        {
            int i = GetSelectedIndex(postid);
            if (i >= 0)
            {
                PostList[i].IsSend = issend;
            }
        }

        /// <summary>
        /// The number of posts on the service that PostList does not hold yet, i.e. arrived since
        /// the list was last shown.
        /// </summary>
        public int GetUnreadPostNum()
        {
            List<PostInfo> posts = RequestPostList();
            if (posts == null)
            {
                return 0;
            }
            int unread = 0;
            foreach (PostInfo post in posts)
            {
                if (GetSelectedIndex(post.ID) < 0)
                {
                    unread++;
                }
            }
            return unread;
        }

        /// <summary>
        /// The lesson's posts, newest first, or null when the call or the reply fails. The reply's
        /// data is {show_user_profile,
        /// post_list: [{postid, content, pic, user_name, user_avatar, issend}]}.
        /// </summary>
        private List<PostInfo> RequestPostList()
        {
            RainUser user = Globals.ThisAddIn.ActiveUser;
            CallRet ret = EvdeTix.Utils.PostJSON("/api/lesson/post_list_pc", new { uid = user.UserID, auth = user.Auth, pc_version = "1.3", language = ResourcesManager.CurrentUsedCultureName, lesson_id = lessonId });
            if (ret.OK)
            {
                try
                {
                    RainDataRet data = new RainDataRet();
                    JsonConvert.PopulateObject(ret.Response, data);
                    if (data.OK)
                    {
                        JObject posts = JObject.Parse(data.Data.ToString());
                        ShowProfile = (bool)posts["show_user_profile"];
                        return posts["post_list"].ToObject<List<PostInfo>>();
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
