using System.Collections.Generic;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// The reply of /api/lesson_problem_results: one count per choice label.
    /// </summary>
    public class ProblemResultsRet : RainRet
    {
        public int ProblemID;

        // 正确答案，如 "AC"
        public string Answer;

        // 答对人数
        public int RightCount;

        public List<ChoiceResult> Data;

        public class ChoiceResult
        {
            public string label;

            public int value;
        }
    }
}
