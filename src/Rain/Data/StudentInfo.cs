using System.Windows.Media;

namespace Rain.Data
{
    /// <summary>
    /// One signed-in participant; dt is the server's sign-in time in ms.
    /// </summary>
    public class StudentInfo
    {
        private ImageSource avatarImage;

        public StudentInfo(int uid, string sid, string name, string nickname, string avatar, int lessonId, int order, long dt)
        {
            UID = uid;
            SID = sid;
            Name = name;
            NickName = nickname;
            Avatar = avatar;
            LessonID = lessonId;
            Order = order;
            DT = dt;
        }

        public int UID { get; private set; }

        // 学号
        public string SID { get; private set; }

        public string Name { get; private set; }

        public string NickName { get; private set; }

        // 头像地址
        public string Avatar { get; private set; }

        public int LessonID { get; private set; }

        // 签到顺序
        public int Order { get; private set; }

        public long DT { get; private set; }

        /// <summary>
        /// Downloaded from Avatar on first use and kept; a missing or failed download gives the
        /// default picture.
        /// </summary>
        public ImageSource AvatarImage
        {
            get
            {
                if (avatarImage == null)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(Avatar))
                        {
                            avatarImage = EvdeTix.Utils.BitmapImageToImageSource(Avatar);
                        }
                    }
                    catch
                    {
                    }
                    if (avatarImage == null)
                    {
                        avatarImage = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.default_64x);
                    }
                }
                return avatarImage;
            }
        }
    }
}
