using System.Collections.Generic;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// The reply of /api/lesson/fill_blank_problem_statistics_pc: per blank, keyed by its
    /// number, the right answer and how many gave it.
    /// </summary>
    public class BlankResultsRet : RainRet
    {
        public int ProblemID;

        // 全部填对的人数
        public int RightCount;

        public Dictionary<string, BlankResult> Data;

        public class BlankResult
        {
            public string answer;

            public int count;
        }
    }
}
