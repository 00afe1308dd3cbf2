/*
 * Fetches one quiz's submission statistics from the service and keeps them in public fields for a
 * chart to read. GetQuizResult posts the quiz id with the active user's credentials, unwraps the
 * reply envelope and passes its data object to ReadResult, which fills the flags, the times and a
 * fresh segment collection. Every failure goes through SetError, which sets Failed and shows a
 * message only when it differs from the last one shown. A good reply or ResumeErrorRecord forgets
 * that message, so the next error shows again.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rain.Data;
using Rain.PieControls;
using EvdeTix;
using RainData.Properties;

namespace Rain
{
    /// <summary>
    /// 问卷结果类，获取一份问卷的提交统计
    /// </summary>
    public class PieCResManager
    {
        public int QuizID;

        // 问卷是否有分数
        public bool HasScore;

        // 是否无人提交
        public bool NoTurnin;

        public bool IsQuizFinished;

        // 收卷时间与发布时间，格式 "yyyy-MM-dd HH:mm:ss"
        public string Deadline;

        public string PublishTime;

        public DateTime LocalPublishTime;

        // 最近一次获取是否失败
        public bool Failed;

        /// <summary>
        /// Replaced by a new collection on every good reply, so the pool thread never changes a
        /// collection the chart already shows.
        /// </summary>
        public PieDataCollection<PieSegment> Collection = new PieDataCollection<PieSegment>();

        internal int RequestStatus = -1;

        // The last error shown; one error repeated on every poll shows only once.
        private string LastErrorMsgForQuizResult;

        public void GetQuizResult()
        {
            // A quiz id of zero or less means no quiz is set, so nothing is fetched and no field
            // changes.
            if (QuizID <= 0)
            {
                return;
            }
            RainUser user = Globals.ThisAddIn.ActiveUser;
            CallRet ret = EvdeTix.Utils.PostJSON("/api/quiz/quiz_result_pc", new { user_id = user.UserID, token = user.Auth, version = "1.3", language = ResourcesManager.CurrentUsedCultureName, quiz_id = QuizID });
            if (!ret.OK)
            {
                // -3 goes with the connection-failure text and -2 below with the parse-failure
                // text; other statuses come from the reply.
                SetError(-3, Resources.String_SERVER_ERRORMSG_CONNECTFAILED_GENERAL);
                return;
            }
            try
            {
                RainDataRet data = new RainDataRet();
                JsonConvert.PopulateObject(ret.Response, data);
                if (!data.OK)
                {
                    SetError(data.Status, data.Msg);
                    return;
                }
                // A missing key or a wrong type inside ReadResult throws and lands in the catch.
                // Fields assigned before the throw keep their new values, while Collection keeps
                // the old one.
                ReadResult(JObject.Parse(data.Data.ToString()));
                // Clearing the error record here lets a later failure show its message even if it
                // repeats an earlier one.
                Failed = false;
                RequestStatus = -1;
                LastErrorMsgForQuizResult = null;
            }
            catch
            {
                SetError(-2, Resources.String_SERVER_ERRORMSG_JSONCONVERTFAILED_GENERAL);
            }
        }

        /// <summary>
        /// Reads the reply's data: {quiz_id, has_score, quiz_end, deadline, publish_time,
        /// turnin_count, results: [{name, value}]}.
        /// </summary>
        public void ReadResult(JObject result)
        {
            PieDataCollection<PieSegment> collection = new PieDataCollection<PieSegment>();
            foreach (JToken item in (JArray)result["results"])
            {
                collection.Add(new PieSegment() { Name = (string)item["name"], Value = (double)item["value"] });
            }
            HasScore = (bool)result["has_score"];
            IsQuizFinished = (bool)result["quiz_end"];
            // Only whether the count is zero is kept; turnin_count 0 sets NoTurnin true, and 5
            // sets it false.
            NoTurnin = (int)result["turnin_count"] == 0;
            Deadline = (string)result["deadline"];
            PublishTime = (string)result["publish_time"];
            // A publish_time not exactly in this pattern throws, which ends as the parse error.
            LocalPublishTime = DateTime.ParseExact(PublishTime, "yyyy-MM-dd HH:mm:ss", null);
            // Assigned last, so the chart's collection is replaced only after every other field
            // was read.
            Collection = collection;
        }

        private void SetError(int status, string msg)
        {
            Failed = true;
            // The comparison ignores case. A repeated message only sets Failed and leaves
            // RequestStatus as it was.
            if (!string.Equals(LastErrorMsgForQuizResult, msg, StringComparison.OrdinalIgnoreCase))
            {
                RequestStatus = status;
                LastErrorMsgForQuizResult = msg;
                Globals.ThisAddIn.ShowMessage(msg, null, false, -1);
            }
        }

        internal void ResumeErrorRecord()
        {
            LastErrorMsgForQuizResult = null;
            RequestStatus = -1;
        }
    }
}
