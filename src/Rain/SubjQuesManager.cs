using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Newtonsoft.Json;
using Rain.Data;
using EvdeTix;

namespace Rain
{
    /// <summary>
    /// 主观题回复管理：一道主观题的学生回复
    /// </summary>
    public class SubjQuesManager
    {
        // 每次请求的回复条数
        private const int PageSize = 20;

        private readonly int lessonId;

        private readonly int problemId;

        // Filled in place, so a list bound to it before a refresh shows the replies.
        public ObservableCollection<SubjQuesReplyInfo> ReplyList = new ObservableCollection<SubjQuesReplyInfo>();

        // The reply last asked for by GetReplyInfo, null when it could not be had.
        public SubjQuesReplyInfo ReplyItem;

        // 是否显示回复人的头像和名字
        public bool ShowProfile;

        public SubjQuesManager(int lessonId, int problemId)
        {
            this.lessonId = lessonId;
            this.problemId = problemId;
        }

        /// <summary>
        /// Reads every reply, newest first, a page at a time: each page starts after the last id
        /// of the one before, until the service reports none left. A reply already pushed keeps
        /// that mark.
        /// </summary>
        public void GetReplyList()
        {
            List<SubjQuesReplyInfo> replies = new List<SubjQuesReplyInfo>();
            int start = int.MaxValue;
            int num = PageSize;
            while (num > 0)
            {
                // A fresh object a page, so a failed call reads as no replies left.
                SubjQuesRet ret = new SubjQuesRet();
                List<SubjQuesReplyInfo> page = ret.GetSubjQuesReplys(start, num, lessonId, problemId, 0);
                if (page.Count == 0)
                {
                    break;
                }
                replies.AddRange(page);
                ShowProfile = ret.show_user_profile;
                start = page[page.Count - 1].ID;
                num = Math.Min(num, ret.Rest_num);
            }
            foreach (SubjQuesReplyInfo reply in replies)
            {
                SubjQuesReplyInfo old = Find(reply.ID);
                if (old != null && old.IsSend)
                {
                    reply.IsSend = true;
                }
            }
            ReplyList.Clear();
            foreach (SubjQuesReplyInfo reply in replies)
            {
                ReplyList.Add(reply);
            }
            LoadImages(replies, true);
        }

        /// <summary>
        /// Takes the reply from ReplyList when it is there, else asks the service for it.
        /// </summary>
        public void GetReplyInfo(int spid)
        {
            ReplyItem = Find(spid);
            if (ReplyItem != null)
            {
                LoadImages(new List<SubjQuesReplyInfo> { ReplyItem }, false);
                return;
            }
            RainUser user = Globals.ThisAddIn.ActiveUser;
            CallRet ret = EvdeTix.Utils.PostJSON("/api/subjective_problem_result_pc", new { userid = user.UserID, auth = user.Auth, clientver = "1.3", language = ResourcesManager.CurrentUsedCultureName, lessonid = lessonId, problemid = problemId, problem_result_id = spid });
            if (ret.OK)
            {
                try
                {
                    RainDataRet data = new RainDataRet();
                    JsonConvert.PopulateObject(ret.Response, data);
                    if (data.OK)
                    {
                        ReplyItem = JsonConvert.DeserializeObject<SubjQuesReplyInfo>(data.Data.ToString());
                        LoadImages(new List<SubjQuesReplyInfo> { ReplyItem }, false);
                    }
                }
                catch
                {
                }
            }
        }

        // 标记回复是否已推送给全体学生
        public void SubjReplySend(int spid, bool issend)
        {
            SubjQuesReplyInfo reply = Find(spid);
            if (reply != null)
            {
                reply.IsSend = issend;
            }
            if (ReplyItem != null && ReplyItem.ID == spid)
            {
                ReplyItem.IsSend = issend;
            }
        }

        /// <summary>
        /// Loads each reply's avatar and picture (its thumbnail in a list) off the UI thread; the
        /// images are frozen, so the views bound to AvatarImage and PicImage take them as they come.
        /// A missing or failed avatar leaves the default one.
        /// </summary>
        private static void LoadImages(List<SubjQuesReplyInfo> replies, bool thumb)
        {
            new Thread(() =>
            {
                foreach (SubjQuesReplyInfo reply in replies)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(reply.User_avatar_46))
                        {
                            reply.AvatarImage = EvdeTix.Utils.BitmapImageToImageSource(reply.User_avatar_46);
                        }
                        string pic = thumb ? reply.Thumb : reply.Pic;
                        if (!string.IsNullOrEmpty(pic))
                        {
                            reply.PicImage = EvdeTix.Utils.BitmapImageToImageSource(pic);
                        }
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private SubjQuesReplyInfo Find(int spid)
        {
            foreach (SubjQuesReplyInfo reply in ReplyList)
            {
                if (reply.ID == spid)
                {
                    return reply;
                }
            }
            return null;
        }
    }
}
