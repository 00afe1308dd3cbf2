using System.Collections.Generic;

namespace Rain
{
    /// <summary>
    /// A student's subjective answer ("subj_result"): its text and pictures.
    /// </summary>
    public class SubjQuesAnswer
    {
        public string Content { get; set; }

        public List<AnswerPic> Pics { get; set; } = new List<AnswerPic>();

        public class AnswerPic
        {
            public string Pic { get; set; }

            public string Thumb { get; set; }
        }
    }
}
