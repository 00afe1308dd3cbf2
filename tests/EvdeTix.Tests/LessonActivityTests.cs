/*
 * Exercises the lesson-activity managers directly, without a running service. The tests cover
 * PaperManager turning a published paper into a quiz, dropping papers on refresh and marking
 * quizzes collected. They also cover PaperQuizInfo reading its publish text, DanmuManager keeping
 * comments once per id, PieCResManager reading a quiz result and PostManager marking a post sent.
 * Each test builds its own manager, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rain;
using Xunit;

namespace EvdeTix.Tests
{
    public class LessonActivityTests
    {
        /// <summary>
        /// Builds a manager holding one paper, flagged IsPaper, under the given id; a quiz publish
        /// is matched against this paper.
        /// </summary>
        private static PaperManager ManagerWithPaper(int paperId)
        {
            var pm = new PaperManager();
            pm.PaperDic.Add(paperId, new PaperQuizInfo { IsPaper = true, Paper_id = paperId, Title = "p" });
            return pm;
        }

        [Fact]
        public void NewQuizTurnsTheKnownPaperIntoAQuiz()
        {
            var pm = ManagerWithPaper(7);
            // The time is given in UTC so the checks hold in any time zone; in a UTC+8 zone they
            // expect 16:30 and QuizTime "2026-03-01 16:30:00".
            var published = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc);
            pm.QuizSended(new QuizNew { Paperid = 7, Quiz = 70, PublishTime = published });

            // The paper entry is gone, and the quiz is keyed by its quiz id 70, not by the paper
            // id 7.
            Assert.False(pm.PaperDic.ContainsKey(7));
            PaperQuizInfo quiz = pm.QuizDic[70];
            Assert.False(quiz.IsPaper);
            Assert.Equal(70, quiz.Quiz_id);
            Assert.Equal(published.ToLocalTime(), quiz.LocalPublishTime);
            Assert.Equal(published.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), quiz.QuizTime);
        }

        [Fact]
        public void NewQuizOfAnUnknownPaperOrAKnownQuizAddsNothing()
        {
            var pm = ManagerWithPaper(7);
            // Paper 8 is unknown, so no quiz is added and paper 7 stays.
            pm.QuizSended(new QuizNew { Paperid = 8, Quiz = 80, PublishTime = DateTime.UtcNow });
            Assert.Empty(pm.QuizDic);
            Assert.True(pm.PaperDic.ContainsKey(7));

            // When quiz 70 is already known, the paper is still removed, but the held entry is
            // kept as the same object.
            var held = new PaperQuizInfo { Quiz_id = 70 };
            pm.QuizDic.Add(70, held);
            pm.QuizSended(new QuizNew { Paperid = 7, Quiz = 70, PublishTime = DateTime.UtcNow });
            Assert.False(pm.PaperDic.ContainsKey(7));
            Assert.Same(held, pm.QuizDic[70]);
        }

        [Fact]
        public void RefreshingTheLessonListDropsOnlyThePaperAQuizWasPublishedFrom()
        {
            var pm = ManagerWithPaper(7);
            pm.PaperDic.Add(8, new PaperQuizInfo { IsPaper = true, Paper_id = 8, Title = "q" });
            // Quiz 7 came from paper 8. Its key equals paper 7's id, so this shows the refresh
            // drops a paper by the quiz's Paper_id, not by its key.
            pm.QuizDic.Add(7, new PaperQuizInfo { Quiz_id = 7, Paper_id = 8 });

            // Then the refresh asks the service for the lesson's list, which needs the running program.
            Assert.ThrowsAny<Exception>(() => pm.UpdateLessonQuizList());
            // These checks run after the throw, so the papers are dropped before the service is
            // called.
            Assert.True(pm.PaperDic.ContainsKey(7));
            Assert.False(pm.PaperDic.ContainsKey(8));
        }

        [Fact]
        public void QuizFinishedMarksOnlyAKnownQuizCollected()
        {
            var pm = new PaperManager();
            pm.QuizDic.Add(70, new PaperQuizInfo { Quiz_id = 70 });
            pm.QuizCollected(70);
            // Quiz id 71 is unknown; it is ignored, not added.
            pm.QuizCollected(71);
            Assert.True(pm.QuizDic[70].IsCollected);
            Assert.Single(pm.QuizDic);
        }

        [Fact]
        public void AQuizsPublishTextSetsTheTimeItsElapsedTimeCountsFrom()
        {
            var quiz = new PaperQuizInfo { QuizTime = "2026-03-01 08:30:00" };
            Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), quiz.LocalPublishTime);
            // Setting a null text leaves the last parsed time unchanged.
            quiz.QuizTime = null;
            Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), quiz.LocalPublishTime);
        }

        [Fact]
        public void ACommentIsKeptOncePerIdWithItsFirstText()
        {
            var dm = new DanmuManager();
            // AddDanmu returns true only for a new id. A repeated id 5 returns false and keeps
            // "first", and DanmuList keeps the insertion order 5, then 4.
            Assert.True(dm.AddDanmu(5, "first"));
            Assert.False(dm.AddDanmu(5, "again"));
            Assert.True(dm.AddDanmu(4, "other"));
            Assert.Equal(new[] { new KeyValuePair<int, string>(5, "first"), new KeyValuePair<int, string>(4, "other") }, dm.DanmuList);
        }

        [Fact]
        public void QuizResultFillsANewPieCollectionAndTheStatus()
        {
            var pcrm = new PieCResManager();
            var before = pcrm.Collection;
            pcrm.ReadResult(JObject.Parse(@"{""quiz_id"":70,""has_score"":true,""quiz_end"":true,
                ""deadline"":""2026-03-01 09:00:00"",""publish_time"":""2026-03-01 08:30:00"",""turnin_count"":3,
                ""results"":[{""name"":""A"",""value"":2},{""name"":""B"",""value"":1}]}"));

            // ReadResult replaces the collection with a new instance instead of refilling the old
            // one.
            Assert.NotSame(before, pcrm.Collection);
            Assert.Equal(new[] { "A", "B" }, new[] { pcrm.Collection[0].Name, pcrm.Collection[1].Name });
            // The values 2 + 1 add up to the turnin_count of 3.
            Assert.Equal(3, pcrm.Collection[0].Value + pcrm.Collection[1].Value);
            Assert.True(pcrm.HasScore);
            Assert.True(pcrm.IsQuizFinished);
            Assert.False(pcrm.NoTurnin);
            // The publish_time text is taken as a local time, with no zone conversion.
            Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), pcrm.LocalPublishTime);

            // A turnin_count of 0 with no results sets NoTurnin and leaves an empty collection; a
            // null deadline is accepted.
            pcrm.ReadResult(JObject.Parse(@"{""has_score"":false,""quiz_end"":false,""deadline"":null,
                ""publish_time"":""2026-03-01 08:30:00"",""turnin_count"":0,""results"":[]}"));
            Assert.True(pcrm.NoTurnin);
            Assert.Empty(pcrm.Collection);
        }

        [Fact]
        public void APostIsMarkedSentByItsPostid()
        {
            var pm = new PostManager(5);
            // The post is built from JSON, so the postid and issend names map the way the service
            // sends them.
            pm.PostList.Add(JObject.Parse(@"{""postid"":12,""content"":""c"",""issend"":false}").ToObject<PostInfo>());
            pm.PostSend(12, true);
            // An unknown postid changes nothing.
            pm.PostSend(13, false);
            Assert.True(pm.PostList[0].IsSend);
        }
    }
}
