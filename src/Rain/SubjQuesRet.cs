/*
 * Models one page of answers to a subjective question and fetches it from the server.
 * SubjQuesRet.GetSubjQuesReplys posts the paging and lesson arguments with the active user's
 * credentials, then fills its own fields from the reply in two Json.NET passes: first the whole
 * response, then its Data part, which yields Rest_num, Response_num and Problem_results_list. Each
 * list entry is a SubjQuesReplyInfo whose JSON-bound members feed derived, change-notifying
 * properties for the view: EDate and ETime split from End_time, Pic and Thumb from the first
 * picture, and Content with line breaks flattened. Members marked JsonIgnore hold local UI state
 * that Json.NET skips.
 */
using Newtonsoft.Json;
using Rain.Data;
using EvdeTix;
using RainUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace Rain
{
    /// <summary>
    /// One reply entry; Json.NET fills it from keys such as problem_result_id and end_time, relying
    /// on its case-insensitive name matching to reach the members whose names differ only in case.
    /// </summary>
    public class SubjQuesReplyInfo : INotifyPropertyChanged
    {
        private string _end_time;

        private string _edate;

        private string _etime;

        private string _content;

        private string _user_name;

        private bool picLoaded = false;

        private bool hasPic;

        private bool isSend = false;

        private ImageSource _avatarImage;

        private ImageSource _picImage;

        /// <summary>
        /// Starts true and is cleared by the AvatarImage setter; the getter does not read it.
        /// </summary>
        public bool UseDefaultAvatar = true;

        public int Problem_result_id { get; set; }

        /// <summary>
        /// Must be non-null before Pic, Thumb or Content is read, since each dereferences it
        /// without a check.
        /// </summary>
        public SubjQuesAnswer Subj_result;

        public float Score { get; set; }

        public float Source_score { get; set; }

        public int User_id { get; set; }

        /// <summary>
        /// Read-only alias of Problem_result_id, so SubjReplyVM.SetModel and bindings see the
        /// server's result ID under ID.
        /// </summary>
        public
        int ID { get {
            return Problem_result_id;
        } }

        public string End_time
        {
            get { return _end_time; }
            set {
                // Null passes this check whenever a value was stored before, and then Split
                // throws; a null assigned while the field is still null is skipped.
                if (value != _end_time)
                {
                    // Splits on single spaces: a value "A B" sets EDate to "A" and ETime to "B"; a
                    // value with no space or with two spaces gives one or three parts and leaves
                    // both unchanged.
                    var tt = value.Split(' ');

                    if(tt.Length == 2)
                    {
                        EDate = tt[0];
                        ETime = tt[1];
                    }

                    // Stored after EDate and ETime, so listeners of those two are notified before
                    // End_time's own event.
                    _end_time = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("End_time"));
                }
            }
        }

        // 下面2个属性是为了方便数据绑定，将end_time分成日期和时间
        public string EDate
        {
            // Normally set through End_time; a direct assignment is not written back into
            // End_time.
            get { return _edate; }
            set
            {
                if (value != _edate)
                {
                    _edate = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EDate"));
                }
            }
        }

        public string ETime
        {
            get { return _etime; }
            set
            {
                if (value != _etime)
                {
                    _etime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ETime"));
                }
            }
        }

        public string Pic
        {
            get
            {
                // Only the first picture is exposed; an empty Pics list yields null, and a null
                // Pics throws.
                if (this.Subj_result.Pics.Count > 0)
                {
                    return this.Subj_result.Pics[0].Pic;
                }

                return null;
            }
        }

        public string Thumb
        {
            get
            {
                // Mirrors Pic: the first picture's thumbnail, or null when there is none.
                if (this.Subj_result.Pics.Count > 0)
                {
                    return Subj_result.Pics[0].Thumb;
                }

                return null;
            }
        }

        public string Content
        {
            get
            {
                // Reading has a side effect: a non-empty Subj_result.Content is pushed through the
                // setter on every read, so the first read after parsing stores the flattened text
                // and raises PropertyChanged, and later reads find it equal and stay silent. With
                // empty server content the getter returns whatever was last stored, null at first.
                if(!string.IsNullOrEmpty(Subj_result.Content))
                {
                    Content = Subj_result.Content;
                }

                return _content;
            }

            set {
                var tstring = value;

                // Each vertical tab, tab, carriage return and line feed becomes one space, so
                // "a\r\nb" becomes "a  b" with two spaces; a null value throws here.
                tstring = tstring.Replace("\v", " ").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

                // The comparison uses the flattened text, so new text that differs from the stored
                // one only in those characters does not notify.
                if (tstring != _content)
                {
                    _content = tstring;
                    OnPropertyChanged(new PropertyChangedEventArgs("Content"));
                }
            }
        }

        public string User_name {
            get {
                return _user_name;
            }
            set {
                if (value != _user_name)
                {
                    _user_name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("User_name"));
                }
            }
        }

        public string User_avatar_46 { get; set; }

        public bool Is_collect { get; set; }

        /// <summary>
        /// JsonIgnore keeps this and the following UI-state properties out of Json.NET
        /// serialization and population; they change only through their setters, which notify on
        /// every assignment.
        /// </summary>
        [JsonIgnore]
        public bool PicLoaded
        {
            get
            {
                return picLoaded;
            }
            set
            {
                picLoaded = value;

                OnPropertyChanged(new PropertyChangedEventArgs("PicLoaded"));
            }
        }

        // 是否有图片
        [JsonIgnore]
        public bool HasPic
        {
            get
            {
                return hasPic;
            }
            set
            {
                hasPic = value;
                OnPropertyChanged(new PropertyChangedEventArgs("HasPic"));
            }
        }

        // 是否已被推送
        [JsonIgnore]
        public bool IsSend
        {
            get
            {
                return isSend;
            }
            set
            {
                isSend = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsSend"));
            }
        }

        [JsonIgnore]
        public ImageSource AvatarImage
        {
            get
            {
                // Without an assigned image the default resource is converted again on each read
                // and not cached; the stored value stays null.
                if (_avatarImage == null)
                {
                    return ImageUtils.BitmapToImageSource(RainData.Properties.Resources.default_64x);
                }

                return _avatarImage;
            }

            set
            {
                _avatarImage = value;
                // Assigning even null clears UseDefaultAvatar, while the getter still falls back
                // to the default image for null.
                UseDefaultAvatar = false;
                OnPropertyChanged(new PropertyChangedEventArgs("AvatarImage"));
            }
        }

        [JsonIgnore]
        public ImageSource PicImage
        {
            get { return _picImage; }
            set
            {
                _picImage = value;

                OnPropertyChanged(new PropertyChangedEventArgs("PicImage"));
            }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }

    public class SubjQuesRet : RainDataRet
    {
        /// <summary>
        /// round and id feed only mimicdata, where the k-th of ten entries, k from 0 to 9, gets
        /// problem_result_id id + round * 10 - k: with round -1 and id 1795485 the first is 1795475
        /// and the last 1795466.
        /// </summary>
        int round = -1;
        int id = 1795485;
        int maxround = 1;

        /// <summary>
        /// Direction and the fields below are filled by the second PopulateObject pass from keys
        /// like direction and rest_num in the response's Data.
        /// </summary>
        public int Direction;

        // 课号
        public int Lesson_id;

        // 问题ID
        public int Problem_id;

        // 剩余条数
        public int Rest_num;

        // 这批问题有多少条
        public int Response_num;

        // 查看者是否显示头像
        public bool show_user_profile;

        // 主观题回复ID、图片地址和文字回复
        public List<SubjQuesReplyInfo> Problem_results_list;

        public SubjQuesRet()
        {
            // Created empty so GetSubjQuesReplys can clear it and Json.NET can add parsed entries
            // into it.
            Problem_results_list = new List<SubjQuesReplyInfo>();
        }
        /// <summary>
        /// Builds a canned response in the shape GetSubjQuesReplys parses: a status plus a data
        /// object with direction, rest_num set to 0, response_num 10 and ten reply entries, each
        /// with end_time, subj_result content and one picture, score values and an avatar link.
        /// </summary>
        string mimicdata()
        {
            int rest_num = 0;

            return "{\"Status\": 200, "
                   + "\"data\": {\"direction\": 0, \"rest_num\": " + rest_num + ", \"response_num\": 10, \"problem_results_list\": " +
                    "[{\"score\": -1.0, \"user_id\": 112283, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"来咯哦了\"" +
                    ", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDKLb9Liz.jpg\", \"thumb\": \"http://pics.example/tougao_" +
                    "pic_5wMDKLb9Liz_thumb_568.jpg\"}]}, \"source_score\": 1.0, \"user_name\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，梦寐的笑" +
                    "靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定\", \"problem_result_id\": " + (id + round * 10) + ", \"user_avatar_46\": \"http://wx.qlogo.cn/" +
                    "mmopen/vi_32/sampleavatar1/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDmhzVixP.jpeg\", " +
                    "\"thumb\": \"http://pics2.example/tougao_pic_5RZ9URhrAUN_thumb_568.jpeg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学01\", \"problem_result_id\": " + (id + round * 10 - 1) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}," +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDgdVUjkC.jpg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDZDLPEiM_thumb_568.jpeg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学02\", \"problem_result_id\": " + (id + round * 10 - 2) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics2.example/tougao_pic_5RZ9URhrAUN.jpeg\", " +
                    "\"thumb\": \"http://pics2.example/tougao_pic_5RZ9URhrAUN_thumb_568.jpeg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学03\", \"problem_result_id\": " + (id + round * 10 - 3) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDeSi5Dku.jpeg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDeSi5Dku_thumb_568.jpeg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学04\", \"problem_result_id\": " + (id + round * 10 - 4) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDfuWAzyg.jpg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDfuWAzyg_thumb_568.jpg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学05\", \"problem_result_id\": " + (id + round * 10 - 5) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDfDtTbtH.jpg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDfDtTbtH_thumb_568.jpg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学06\", \"problem_result_id\": " + (id + round * 10 - 6) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 380025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDeUerEVM.jpg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDeUerEVM_thumb_568.jpg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学07\", \"problem_result_id\": " + (id + round * 10 - 7) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}, " +
                    "{\"score\": -1.0, \"user_id\": 280025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDZDLPEiM.jpeg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDZDLPEiM_thumb_568.jpeg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学08\", \"problem_result_id\": " + (id + round * 10 - 8) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}," +
                    "{\"score\": -1.0, \"user_id\": 180025, \"end_time\": \"2017-09-01 11:26\", \"subj_result\": {\"content\": \"星坠落湖底，月了无踪迹，难忘你离去的背影。前尘的浮影，不诉的殇离，" +
                    "梦寐的笑靥又怎能忘记。云散落，风不停，几度拥有，几度失去，不曾忘记前世的约定。一路从黑夜到黎明，浮浮沉沉，寻寻觅觅，终是一场梦不醒。云飘零，风不离，真心相拥，奈何" +
                    "相离，醉笑不提所谓的宿命。原是场梦幻的泡影，一念不渝，永世不弃，终是一场空无明。\", \"pics\": [{\"pic\": \"http://pics.example/tougao_pic_5wMDNmEtWpm.jpg\", " +
                    "\"thumb\": \"http://pics.example/tougao_pic_5wMDNmEtWpm_thumb_568.jpg\"}]}, \"source_score\": 1.0, \"user_name\": \"测试同学09\", \"problem_result_id\": " + (id + round * 10 - 9) + ", " +
                    "\"user_avatar_46\": \"http://wx.qlogo.cn/mmopen/vi_32/sampleavatar2/46\"}]}}";
        }

        /// <summary>
        /// start and count page the request and go to the server unchanged with problemid and
        /// direct; a lessonid of zero or less skips the request and returns the emptied list.
        /// </summary>
        public List<SubjQuesReplyInfo> GetSubjQuesReplys(int start, int count, int lessonid, int problemid, int direct)
        {
            // The returned list is this instance's own field, so clearing it here also empties any
            // list a caller kept from an earlier call.
            Problem_results_list.Clear();

            if(lessonid > 0)
            {
                EvdeTix.RainUser user = Globals.ThisAddIn.ActiveUser;
                // Sends the active user's UserID and Auth, a fixed client version string and the
                // current culture name alongside the paging arguments.
                CallRet response = EvdeTix.Utils.PostJSON("/api/subjective_problem_result_list_pc",
                    new
                    {
                        userid = user.UserID,
                        auth = user.Auth,
                        clientver = "1.3",
                        language = ResourcesManager.CurrentUsedCultureName,

                        start = start,
                        count = count,
                        lessonid = lessonid,
                        problemid = problemid,
                        direct = direct,
                    });

                if (response.OK)
                {
                    // Any parse error is swallowed, so the list may come back partly filled or
                    // empty with no sign of failure.
                    try
                    {
                        // First pass reads the whole response into this object; base.OK and Data,
                        // both inherited, are read right after it.
                        JsonConvert.PopulateObject(response.Response, this);

                        if (base.OK)
                        {
                            // Second pass parses Data's text into the same object, filling
                            // Rest_num and Response_num and adding entries to
                            // Problem_results_list; Json.NET's default handling reuses the
                            // existing list instead of replacing it.
                            JsonConvert.PopulateObject(Data.ToString(), this);
                        }
                    }
                    catch { }
                }
            }

            // Empty when the request fails, when base.OK is false or when lessonid is not
            // positive.
            return Problem_results_list;
        }
    }
}
