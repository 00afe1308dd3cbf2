/*
 * Adds local-only state to the user model: a PaperManager and a cached avatar path, both marked
 * JsonIgnore so they are not serialized. update refreshes the user from server JSON and logs out
 * first if that JSON describes a different user. Logout clears the avatar path before the base
 * logout.
 */
using Newtonsoft.Json;
using Rain;
using Rain.Data;
using System;

namespace EvdeTix
{
    public class RainUser : RainUserBase
    {

        [JsonIgnore]
        public Rain.PaperManager PM;

        [JsonIgnore]
        public String avatarLocalPath { get; set; }

        public RainUser()
        {
            // Each user gets its own PaperManager, created when the user is constructed.
            PM = new Rain.PaperManager();
            avatarLocalPath = null;
        }

        /// <summary>
        /// 更新数据前先检查是否相同，不同则退出
        /// </summary>
        /// <param name="json"></param>
        public override void update(string json)
        {
            //判断用户金泰是否保持
            if (UserID > 0)
            {
                RainUser vUser = new RainUser();
                // Parses the JSON into a throwaway instance so that the incoming ID can be
                // compared before this object changes; "s" is the sortable ISO date pattern.
                Newtonsoft.Json.JsonConvert.PopulateObject(json, vUser, new JsonSerializerSettings()
                {
                    DateFormatString = "s"
                });
                //非同一用户退出处理
                if (vUser.UserID != UserID)
                {
                    // Logs out before the new data overwrites this object; the population below
                    // still runs afterwards.
                    Globals.ThisAddIn.LogoutOps();
                }
            }

            Newtonsoft.Json.JsonConvert.PopulateObject(json, this, new JsonSerializerSettings()
            {
                DateFormatString = "s"
            });

            if (PPT_Config_Data != null)
            {
                // Freshly loaded config is marked unmodified so that it is not seen as a local
                // change.
                PPT_Config_Data.IsModified = false;
            }
        }

        public override void Logout()
        {
            // Cleared before the base logout, so no cached avatar path outlives the session.
            avatarLocalPath = null;
            base.Logout();
        }
    }
}
