using System;
using Newtonsoft.Json;
using Rain;
using Rain.Data.Lesson;

namespace EvdeTix.Lesson
{
    /// <summary>
    /// The problem on a slide. Type is one of "MultipleChoice", "MultipleChoiceMA", "Polling",
    /// "AnonymousPolling", "FillBlank" or "ShortAnswer"; times are UTC.
    /// </summary>
    public class RainProblem
    {
        public int? ProblemID { get; set; }

        public string Type { get; set; }

        // 是否已发送
        public bool IsSend { get; set; }

        public DateTime? StartTime { get; set; }

        // 截止时间，null表示不限时
        public DateTime? EndTime { get; set; }

        // 提交区域，统计结果显示在它的位置
        public Shape Submit { get; set; }

        /// <summary>
        /// True for the types whose answers are counted into a column chart.
        /// </summary>
        [JsonIgnore]
        public bool HasCountableAnswers
        {
            get
            {
                return Type == "MultipleChoice" || Type == "MultipleChoiceMA" || Type == "Polling" || Type == "AnonymousPolling" || Type == "FillBlank";
            }
        }

        [JsonIgnore]
        public ColCResManager RM { get; set; }

        [JsonIgnore]
        public SubjQuesManager SQM { get; set; }
    }
}
