/*
 * Fetches per-problem answer statistics from the server and turns them into ColumnData entries in
 * Collection, ready for a column chart to display. GetProblemResult picks the choice/poll parser
 * or the fill-blank parser from the type string. Each parser takes a non-blocking lock on
 * Collection, clears it, posts the user's credentials and the problem ID, then rebuilds the
 * columns from the JSON reply. The answer column is kept separately in CompareCol. Failures are
 * recorded in RequestStatus and LastErrorMsgForProblemResult, and a message is shown only when it
 * differs from the previous one. ResumeErrorRecord resets that memory so the same error can be
 * shown again.
 */
using Rain.Data;
using Rain.Lesson;
using EvdeTix;
using RainData.Properties;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Rain
{
    /// <summary>
    /// 习题结果类，获取单条题目的习题结果统计
    /// </summary>
    public class ColCResManager
    {
        // column集合
        public ObservableCollection<ColumnData> Collection = new ObservableCollection<ColumnData>();

        // 对照柱数据，包括答案和正确率，null表示没有答案
        public ColumnData CompareCol;

        public bool HasAnswer;

        // 是否为多选题
        public bool MultiAnswer;

        // 为显示正确柱
        public bool ShowAnswer;
        /// <summary>
        /// Set from the reply only after it has been checked against the requested ID, so it names
        /// the problem the current Collection describes.
        /// </summary>
        public int ProblemID;
        /// <summary>
        /// Reflects whether the HTTP call itself succeeded, not whether the server reported success
        /// in its JSON body.
        /// </summary>
        public bool RetOK;
        /// <summary>
        /// Remembers the last message shown, so repeated identical failures pop up only once until
        /// a success or ResumeErrorRecord clears it.
        /// </summary>
        private string LastErrorMsgForProblemResult;
        /// <summary>
        /// -1 means no outstanding error; -2 a reply that could not be parsed or applied; -3 a
        /// failed connection; any other value is the status code the server returned.
        /// </summary>
        internal int RequestStatus = -1;

        public ColCResManager()
        {
            // Read once at construction, so a later change to the user's config does not affect an
            // existing instance.
            ShowAnswer = Globals.ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer;
        }

        //设置随机数
        private void SetRandom()
        {
            // Next(0, 99) excludes its upper bound, so each column, and the compare column if
            // present, gets a value from 0 to 98.
            Random random = new Random();
            int rd;
            for (int i = 0; i < Collection.Count; i++)
            {
                rd = random.Next(0, 99);
                Collection[i].Value = rd;
            }

            if (CompareCol != null)
            {
                rd = random.Next(0, 99);
                this.CompareCol.Value = rd;
            }
        }

        /// <summary>
        /// 获取题目统计结果，函数将自动判断题目是哪种类型并使用相应的习题结果解析方法
        /// </summary>
        /// <param name="problemid">题目ID</param>
        /// <param name="problemtype">题目类型</param>
        public void GetProblemResult(int problemid, string problemtype)
        {
            // Any other type string, including null, leaves Collection and the error state
            // untouched.
            if (problemtype == "MultipleChoice" || problemtype == "MultipleChoiceMA" || problemtype == "Polling" || problemtype == "AnonymousPolling")
            {
                GetProblemMCResult(problemid);
            }
            else if (problemtype == "FillBlank")
            {
                GetProblemBResult(problemid);
            }
        }

        /// <summary>
        /// 获取选择题、投票题、不记名投票题的统计结果
        /// </summary>
        /// <param name="problemid">题目ID</param>
        public void GetProblemMCResult(int problemid)
        {
            // TryEnter does not wait: if another call already holds Collection, this call returns
            // at once and does nothing.
            if (Monitor.TryEnter(Collection))
            {
                try
                {
                    // Clearing happens before the request, so a non-positive ID, a failed call or
                    // a reply for a different problem all leave an empty chart.
                    this.Collection.Clear();
                    this.CompareCol = null;
                    if (problemid > 0)
                    {
                        RainUser activeUser = Globals.ThisAddIn.ActiveUser;
                        // The last argument, 100000, is passed to PostJSON as its timeout.
                        CallRet ret = EvdeTix.Utils.PostJSON("/api/lesson_problem_results", new
                        {
                            uid = activeUser.UserID,
                            auth = activeUser.Auth,
                            pc_version = "1.3",
                            language = ResourcesManager.CurrentUsedCultureName,
                            problem_id = problemid
                        }, 100000);
                        this.RetOK = ret.OK;
                        if (ret.OK)
                        {
                            try
                            {
                                ProblemResultsRet data = new ProblemResultsRet();
                                Newtonsoft.Json.JsonConvert.PopulateObject(ret.Response, data);
                                // A reply for a different problem is dropped silently, with no
                                // error recorded and ProblemID left unchanged.
                                if (problemid != data.ProblemID)
                                {
                                    return;
                                }
                                this.ProblemID = data.ProblemID;
                                if (data.OK)
                                {
                                    // The switch uses the problem type on the current slide, not
                                    // the type the caller passed in; polls get no CompareCol, so
                                    // every bar is highlighted.
                                    switch (Globals.ThisAddIn.ActivePres.Slides[Globals.ThisAddIn.CurrentSlideIndex - 1].Problem.Type)
                                    {
                                        case "Polling"://投票
                                        case "AnonymousPolling"://不记名投票
                                            this.MultiAnswer = false;
                                            break;
                                        case "MultipleChoiceMA":
                                            {
                                                this.MultiAnswer = true;
                                                this.CompareCol = new ColumnData();
                                                this.CompareCol.Name = data.Answer;
                                                break;
                                            }
                                        case "MultipleChoice":
                                            {
                                                this.MultiAnswer = false;
                                                this.CompareCol = new ColumnData();
                                                this.CompareCol.Name = data.Answer;
                                                break;
                                            }
                                    }

                                    for (int i = 0; i < data.Data.Count; i++)
                                    {
                                        ColumnData item = new ColumnData();
                                        item.Name = data.Data[i].label;
                                        item.Value = data.Data[i].value;
                                        // The answer is matched against each label as a substring.
                                        // For example, with answer "AC" and labels A to D, A and C
                                        // are highlighted when ShowAnswer is on. With ShowAnswer
                                        // off and an answer present, no bar is highlighted. With
                                        // no answer column, every bar is highlighted.
                                        if (this.ShowAnswer && this.CompareCol != null && this.CompareCol.Name.Contains(data.Data[i].label))
                                        {
                                            item.IsHighlight = true;
                                        }
                                        else if (this.CompareCol == null)
                                        {
                                            item.IsHighlight = true;
                                        }
                                        else
                                        {
                                            item.IsHighlight = false;
                                        }
                                        this.Collection.Add(item);
                                    }

                                    // The answer column's height is the server's right count, not
                                    // the count of any single option.
                                    if (this.CompareCol != null)
                                        this.CompareCol.Value = data.RightCount;

                                    // A success clears the error memory, so a later failure is
                                    // announced again even if it repeats an earlier message.
                                    this.RequestStatus = -1;
                                    this.LastErrorMsgForProblemResult = null;
                                }
                                else if (!string.Equals(this.LastErrorMsgForProblemResult, data.Msg, StringComparison.OrdinalIgnoreCase))
                                {
                                    this.RequestStatus = data.Status;
                                    this.LastErrorMsgForProblemResult = data.Msg;
                                    Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                                }
                            }
                            catch
                            {
                                // Any exception raised while parsing or building columns lands
                                // here, so Collection may already hold some of the new columns.
                                if (!string.Equals(this.LastErrorMsgForProblemResult, Resources.String_SERVER_ERRORMSG_JSONCONVERTFAILED_GENERAL, StringComparison.OrdinalIgnoreCase))
                                {
                                    this.RequestStatus = -2;
                                    this.LastErrorMsgForProblemResult = Resources.String_SERVER_ERRORMSG_JSONCONVERTFAILED_GENERAL;
                                    Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                                }
                            }
                            // Returning inside the try still runs the finally block, so the lock
                            // on Collection is always released.
                            return;
                        }
                        // Reached only when the HTTP call failed.
                        if (!string.Equals(this.LastErrorMsgForProblemResult, Resources.String_SERVER_ERRORMSG_CONNECTFAILED_GENERAL, StringComparison.OrdinalIgnoreCase))
                        {
                            this.RequestStatus = -3;
                            this.LastErrorMsgForProblemResult = Resources.String_SERVER_ERRORMSG_CONNECTFAILED_GENERAL;
                            Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(Collection);
                }
            }
        }

        /// <summary>
        /// 获取填空题的统计结果
        /// </summary>
        /// <param name="problemid">题目ID</param>
        public void GetProblemBResult(int problemid)
        {
            // Same non-blocking lock as the choice parser; a concurrent call is skipped rather
            // than queued.
            if (Monitor.TryEnter(Collection))
            {
                try
                {
                    // Only Collection is cleared here; CompareCol keeps whatever the last
                    // choice-question call left in it.
                    this.Collection.Clear();
                    if (problemid > 0)
                    {
                        RainUser activeUser = Globals.ThisAddIn.ActiveUser;
                        CallRet ret = EvdeTix.Utils.PostJSON("/api/lesson/fill_blank_problem_statistics_pc", new
                        {
                            uid = activeUser.UserID,
                            auth = activeUser.Auth,
                            pc_version = "1.3",
                            language = ResourcesManager.CurrentUsedCultureName,
                            problem_id = problemid
                        }, 100000);
                        RetOK = ret.OK;
                        if (ret.OK)
                        {
                            try
                            {
                                BlankResultsRet data = new BlankResultsRet();
                                Newtonsoft.Json.JsonConvert.PopulateObject(ret.Response, data);
                                if (problemid != data.ProblemID)
                                {
                                    return;
                                }

                                ProblemID = data.ProblemID;
                                if (data.OK)
                                {
                                    this.MultiAnswer = false;
                                    // With more than one blank, an extra highlighted column
                                    // carrying the overall right count comes first. For example,
                                    // three blanks produce four columns: the total, then one per
                                    // blank.
                                    if (data.Data.Count > 1)
                                    {
                                        ColumnData right = new ColumnData();
                                        right.Name = RainData.Properties.Resources.columnrightlabel;
                                        right.Value = data.RightCount;
                                        right.IsHighlight = true;
                                        this.Collection.Add(right);
                                    }
                                    // Columns follow the enumeration order of data.Data, and every
                                    // blank column is highlighted.
                                    for (int i = 0; i < data.Data.Count; i++)
                                    {
                                        var blankResult = data.Data.ElementAt(i);

                                        ColumnData item = new ColumnData();
                                        item.IsHighlight = true;
                                        // The label is the resource prefix followed by the blank's
                                        // key; the blank's answer text goes into Descript for
                                        // display beside the bar.
                                        item.Name = RainData.Properties.Resources.columnlablename + blankResult.Key;
                                        item.Descript = blankResult.Value.answer;
                                        item.Value = blankResult.Value.count;
                                        this.Collection.Add(item);
                                    }

                                    // Same success reset as in the choice parser.
                                    this.RequestStatus = -1;
                                    this.LastErrorMsgForProblemResult = null;
                                }
                                else if (!string.Equals(this.LastErrorMsgForProblemResult, data.Msg, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Server-side failure: the server's own status and message are
                                    // stored, and the message is shown only if it differs from the
                                    // last one.
                                    this.RequestStatus = data.Status;
                                    this.LastErrorMsgForProblemResult = data.Msg;
                                    Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                                }
                            }
                            catch
                            {
                                // Parse or build failure, treated as in the choice parser.
                                if (!string.Equals(this.LastErrorMsgForProblemResult, Resources.String_SERVER_ERRORMSG_JSONCONVERTFAILED_GENERAL, StringComparison.OrdinalIgnoreCase))
                                {
                                    this.RequestStatus = -2;
                                    this.LastErrorMsgForProblemResult = Resources.String_SERVER_ERRORMSG_JSONCONVERTFAILED_GENERAL;
                                    Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                                }
                            }
                            return;
                        }
                        // Connection failure; the message is shown once until the error memory is
                        // cleared.
                        if (!string.Equals(this.LastErrorMsgForProblemResult, Resources.String_SERVER_ERRORMSG_CONNECTFAILED_GENERAL, StringComparison.OrdinalIgnoreCase))
                        {
                            this.RequestStatus = -3;
                            this.LastErrorMsgForProblemResult = Resources.String_SERVER_ERRORMSG_CONNECTFAILED_GENERAL;
                            Globals.ThisAddIn.ShowMessage(this.LastErrorMsgForProblemResult, null, false, -1);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(Collection);
                }
            }
        }


        /// <summary>
        /// Forgets the last error so the next failure, even an identical one, is shown again, and
        /// puts RequestStatus back to -1.
        /// </summary>
        internal void ResumeErrorRecord()
        {
            this.LastErrorMsgForProblemResult = null;
            this.RequestStatus = -1;
        }
    }

}
