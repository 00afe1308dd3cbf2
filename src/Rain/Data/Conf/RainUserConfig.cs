using Newtonsoft.Json;

namespace Rain.Data.Conf
{
    /// <summary>
    /// The user's presentation settings. A change through a setter marks it modified; RainUser
    /// clears the mark after loading server data.
    /// </summary>
    public class RainUserConfig
    {
        private bool _show_user_profile;

        private bool _problem_show_answer;

        // 是否显示学生头像和名字
        public bool show_user_profile
        {
            get { return _show_user_profile; }
            set
            {
                if (value != _show_user_profile)
                {
                    _show_user_profile = value;
                    IsModified = true;
                }
            }
        }

        // 习题结果是否显示答案
        public bool problem_show_answer
        {
            get { return _problem_show_answer; }
            set
            {
                if (value != _problem_show_answer)
                {
                    _problem_show_answer = value;
                    IsModified = true;
                }
            }
        }

        public DanmukuConfigData DanmukuConfig { get; set; } = new DanmukuConfigData();

        [JsonIgnore]
        public bool IsModified { get; set; }

        /// <summary>
        /// Copies every setting of conf into this instance.
        /// </summary>
        public void SetProperties(RainUserConfig conf)
        {
            show_user_profile = conf.show_user_profile;
            problem_show_answer = conf.problem_show_answer;
            if (DanmukuConfig.SpeedRatio != conf.DanmukuConfig.SpeedRatio)
            {
                DanmukuConfig.SpeedRatio = conf.DanmukuConfig.SpeedRatio;
                IsModified = true;
            }
        }
    }

    public class DanmukuConfigData
    {
        // 弹幕速度倍率，1为正常速度
        public double SpeedRatio { get; set; } = 1;
    }
}
