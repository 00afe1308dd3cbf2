using Newtonsoft.Json;
using Rain;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// The lesson in progress. Its plain members are the JSON of the add-in's "lesson" object and
    /// go back to the add-in serialized; the managers beside them live only here.
    /// </summary>
    public class RainLesson
    {
        public RainLesson(string title, int id, int classroomId, string qrCodeUrl, string inviteCode, string qrCodeText)
        {
            Title = title;
            ID = id;
            ClassroomID = classroomId;
            QRCodeURL = qrCodeUrl;
            InviteCode = inviteCode;
            QRCodeText = qrCodeText;
            QRCVM = new QRcodeVM() { InviteCode = inviteCode };
            DM = new DanmuManager();
            PM = new PostManager(id);
        }

        public int ID { get; set; }

        public string Title { get; set; }

        public int ClassroomID { get; set; }

        // 二维码图片地址
        public string QRCodeURL { get; set; }

        // 邀请码
        public string InviteCode { get; set; }

        // 二维码内容，有值时本地生成二维码
        public string QRCodeText { get; set; }

        // 弹幕是否开启
        public bool DanmuOn { get; set; }

        [JsonIgnore]
        public QRcodeVM QRCVM { get; private set; }

        // 问卷结果，显示问卷结果时创建
        [JsonIgnore]
        public PieCResManager PCRM { get; set; }

        [JsonIgnore]
        public DanmuManager DM { get; private set; }

        [JsonIgnore]
        public PostManager PM { get; private set; }
    }
}
