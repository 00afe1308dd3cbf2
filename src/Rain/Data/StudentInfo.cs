using System.Windows.Media;

namespace Rain.Data
{
    /// <summary>
    /// One signed-in participant; of the service's fields the nickname, lesson, sign-in order and
    /// time (dt, ms) are taken but not kept, since nothing reads them.
    /// </summary>
    public class StudentInfo
    {
        private ImageSource avatarImage;

        public StudentInfo(int uid, string sid, string name, string nickname, string avatar, int lessonId, int order, long dt)
        {
            UID = uid;
            SID = sid;
            Name = name;
            Avatar = avatar;
        }

        public int UID { get; private set; }

        // 学号
        public string SID { get; private set; }

        public string Name { get; private set; }

        // 头像地址
        public string Avatar { get; private set; }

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
