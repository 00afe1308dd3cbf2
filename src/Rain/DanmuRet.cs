namespace Rain
{
    using Newtonsoft.Json;
    using Rain.Data;
    using EvdeTix;
    using System;
    using System.Collections.Generic;

    public class DanmuRet : RainDataRet
    {
        public DanmuRet()
        {
                this.Danmu_List = new List<DanmuInfo>();
        }

            public List<DanmuInfo> GetDanmuList(int start, int count)
            {
                // Each call holds only its own page, so a failed or empty page ends the caller's paging.
                this.Danmu_List.Clear();
                RainUser activeUser = Globals.ThisAddIn.ActiveUser;
                // The request asks for the paging window Start and Count of the active lesson.
                CallRet ret = EvdeTix.Utils.PostJSON("/api/danmu/danmu_list", new { UserID = activeUser.UserID, Auth = activeUser.Auth, Version = "1.3", Language = ResourcesManager.CurrentUsedCultureName, Start = start, Count = count, LessonID = Globals.ThisAddIn.ActiveLesson.ID, Direction = 0 }, 100000, 0, 0);
                if (ret.OK)
                {
                    try
                    {
                        // The reply is parsed twice: first the envelope fills OK and Data, then
                        // Data itself fills Danmu_List and the counters on this same object.
                        JsonConvert.PopulateObject(ret.Response, this);
                        if (base.OK)
                        {
                            JsonConvert.PopulateObject(base.Data.ToString(), this);
                        }
                    }
                    catch
                    {
                    }
                }
                // A failed call or a parse error is swallowed and yields an empty list rather than
                // null.
                return this.Danmu_List;
            }

            public int Direction;

        public int Rest_num;

        public int Response_num;

        public List<DanmuInfo> Danmu_List;
    }
}
