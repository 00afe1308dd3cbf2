using Newtonsoft.Json;
using Rain.Data.Conf;

namespace Rain.Data
{
    /// <summary>
    /// The signed-in teacher as the add-in sends it (JSON-populated); its JSON names are the wire
    /// names of the "user" object.
    /// </summary>
    public abstract class RainUserBase
    {
        public int UserID { get; set; }

        public string Auth { get; set; }

        // Address of the user's avatar; App.TryGetAvatar downloads it.
        public string Avatar { get; set; }

        // The user's presentation settings, filled from the same JSON.
        public RainUserConfig PPT_Config_Data { get; set; } = new RainUserConfig();

        [JsonIgnore]
        public System.Drawing.Image avatarImage { get; set; }

        /// <summary>
        /// A user counts as logged in while it holds an id and an auth token.
        /// </summary>
        [JsonIgnore]
        public bool IsLogined
        {
            get { return UserID > 0 && !string.IsNullOrEmpty(Auth); }
        }

        public abstract void update(string json);

        public virtual void Logout()
        {
            UserID = 0;
            Auth = null;
            avatarImage = null;
        }
    }
}
