using EvdeTix;

namespace Rain
{
    /// <summary>
    /// 签到与点名的消息：sent to the service through RainMessager. A msgId answers the message
    /// that carried it; without one the message only reports the state.
    /// </summary>
    public static class SignInList
    {
        // 点名记录每页条数
        public const int CalledListPageSize = 20;

        /// <summary>
        /// Asks for one page of the called list; the service answers with "calledlist".
        /// </summary>
        public static void CalledList(int lessonId, int msgId, int page, int pageSize)
        {
            Globals.ThisAddIn.RainMessager.Send(new
            {
                action = "calledlist",
                lessonID = lessonId,
                messageID = msgId,
                page = page,
                size = pageSize
            });
        }

        // 点名准备好了，报告已签到人数
        public static void CallWokeUp(int lessonId, int? msgId, int signedInCount)
        {
            if (msgId != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callwokeup", lessonID = lessonId, messageID = msgId.Value, count = signedInCount });
            }
            else
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callwokeup", lessonID = lessonId, count = signedInCount });
            }
        }

        // 开始滚动点名
        public static void CallStarted(int lessonId, int? msgId)
        {
            if (msgId != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callstarted", lessonID = lessonId, messageID = msgId.Value });
            }
            else
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callstarted", lessonID = lessonId });
            }
        }

        /// <summary>
        /// Asks the service to stop the roll; it answers with "callpause" naming the student.
        /// </summary>
        public static void CallPause(int lessonId, int msgId)
        {
            Globals.ThisAddIn.RainMessager.Send(new { action = "callpause", lessonID = lessonId, messageID = msgId });
        }

        // 点名已停在学生uid上
        public static void CallPaused(int lessonId, int? msgId, int uid, long dt)
        {
            if (msgId != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callpaused", lessonID = lessonId, messageID = msgId.Value, uid = uid, dt = dt });
            }
            else
            {
                Globals.ThisAddIn.RainMessager.Send(new { action = "callpaused", lessonID = lessonId, uid = uid, dt = dt });
            }
        }
    }
}
