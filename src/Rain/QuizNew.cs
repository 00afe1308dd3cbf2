using System;

namespace Rain
{
    /// <summary>
    /// A quiz the service reports as published ("newquiz"); PublishTime is UTC.
    /// </summary>
    public class QuizNew
    {
        public string Type { get; set; }

        public int Paperid { get; set; }

        // 问卷ID
        public int Quiz { get; set; }

        public string Title { get; set; }

        // 题目总数
        public int Total { get; set; }

        // 发布时间，1970年起的毫秒数
        public long Dt { get; set; }

        public DateTime PublishTime { get; set; }
    }
}
