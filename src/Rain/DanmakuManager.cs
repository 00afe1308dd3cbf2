using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Rain
{
    /// <summary>
    /// 弹幕墙：把弹幕从幕布的一边飞到另一边，每条占一条空闲的轨道
    /// </summary>
    public class DanmakuManager
    {
        // Pixels per second at a speed ratio of 1.
        private const double BaseSpeed = 160;
        private const double LaneHeight = 48;
        private const double FontSize = 32;
        // Gap kept between a comment's tail and the next comment in the same lane.
        private const double LaneGap = 40;

        private readonly Panel curtain;
        private readonly bool rightToLeft;
        private readonly Func<int> getHWnd;
        private readonly Func<double> getSpeedRatio;
        private readonly Queue<string> waiting = new Queue<string>();
        private readonly List<TextBlock> flying = new List<TextBlock>();
        private DateTime[] laneFreeAt = new DateTime[0];
        private readonly DispatcherTimer pumpTimer;

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <param name="curtain">the panel the comments fly over</param>
        /// <param name="rightToLeft">true: comments enter at the right edge and fly left</param>
        /// <param name="getHWnd">handle of the overlay window; comments wait while it is hidden</param>
        /// <param name="getSpeedRatio">the user's speed setting, read for each comment</param>
        public DanmakuManager(Panel curtain, bool rightToLeft, Func<int> getHWnd, Func<double> getSpeedRatio)
        {
            this.curtain = curtain;
            this.rightToLeft = rightToLeft;
            this.getHWnd = getHWnd;
            this.getSpeedRatio = getSpeedRatio;
            pumpTimer = new DispatcherTimer(DispatcherPriority.Normal, curtain.Dispatcher);
            // The timer is one-shot: it stops before pumping, and Pump starts it again only while
            // comments are still blocked.
            pumpTimer.Tick += (s, e) => { pumpTimer.Stop(); Pump(); };
        }

        /// <summary>
        /// 发射一条弹幕：有空闲轨道就立即飞出，否则排队等轨道空出
        /// </summary>
        public void Shoot(string text)
        {
            // Null or empty text is dropped and never queued.
            if (string.IsNullOrEmpty(text))
                return;
            waiting.Enqueue(text);
            Pump();
        }

        /// <summary>
        /// 清除排队中和正在飞的弹幕
        /// </summary>
        public void ClearInLine()
        {
            // The timer is stopped first so a pending retry cannot launch anything after the
            // clear.
            pumpTimer.Stop();
            waiting.Clear();
            foreach (var tb in flying)
            {
                // Passing null removes the running animation from X before the text leaves the
                // panel.
                tb.RenderTransform.BeginAnimation(TranslateTransform.XProperty, null);
                curtain.Children.Remove(tb);
            }
            flying.Clear();
            // An empty lane table is resized on the next Pump with every lane free.
            laneFreeAt = new DateTime[0];
        }

        private void Pump()
        {
            // One lane per full 48 px of height, at least one: a 500 px curtain gives 10 lanes, a
            // 0 px one still gives 1.
            int lanes = Math.Max(1, (int)(curtain.ActualHeight / LaneHeight));
            if (laneFreeAt.Length != lanes)
                Array.Resize(ref laneFreeAt, lanes);
            // One timestamp for the whole pass, so every comment launched in it is timed from the
            // same instant.
            DateTime now = DateTime.Now;
            while (waiting.Count > 0)
            {
                // A hidden overlay keeps its comments until it shows again.
                if (!IsWindowVisible(new IntPtr(getHWnd())) || curtain.ActualWidth <= 0)
                {
                    RetryAt(now.AddMilliseconds(500));
                    return;
                }
                int lane = FreeLane(now);
                if (lane < 0)
                {
                    // No lane is free: wait for the one that frees earliest. The table always has
                    // at least one lane, so index 0 exists.
                    DateTime earliest = laneFreeAt[0];
                    foreach (var t in laneFreeAt)
                        if (t < earliest) earliest = t;
                    RetryAt(earliest);
                    return;
                }
                Launch(waiting.Dequeue(), lane, now);
            }
        }

        private int FreeLane(DateTime now)
        {
            // The lowest free lane wins, so comments fill from the top.
            for (int i = 0; i < laneFreeAt.Length; i++)
                if (laneFreeAt[i] <= now)
                    return i;
            return -1;
        }

        private void RetryAt(DateTime when)
        {
            TimeSpan wait = when - DateTime.Now;
            // A time already passed gives 1 ms, so the retry runs on the next timer tick.
            pumpTimer.Interval = wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1);
            pumpTimer.Start();
        }

        private void Launch(string text, int lane, DateTime now)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = FontSize,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { ShadowDepth = 1, BlurRadius = 3, Color = Colors.Black }
            };
            // Measuring with unbounded space gives the text's natural one-line width, needed for
            // the start offset and the duration.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = tb.DesiredSize.Width;
            double areaWidth = curtain.ActualWidth;
            // The ratio is read for each comment; zero or negative falls back to BaseSpeed.
            double speed = BaseSpeed * getSpeedRatio();
            if (speed <= 0)
                speed = BaseSpeed;

            // Each comment starts fully outside the entry edge: at areaWidth when flying left, at
            // -width when flying right.
            var move = new TranslateTransform(rightToLeft ? areaWidth : -width, lane * LaneHeight);
            tb.RenderTransform = move;
            curtain.Children.Add(tb);
            flying.Add(tb);

            var fly = new DoubleAnimation(rightToLeft ? -width : areaWidth,
                new Duration(TimeSpan.FromSeconds((areaWidth + width) / speed)));
            fly.Completed += (s, e) =>
            {
                // Once it has left the curtain, the text is dropped from both the panel and the
                // flying list.
                curtain.Children.Remove(tb);
                flying.Remove(tb);
            };
            move.BeginAnimation(TranslateTransform.XProperty, fly);
            // The lane takes the next comment once this one's tail is LaneGap inside the edge.
            laneFreeAt[lane] = now.AddSeconds((width + LaneGap) / speed);
        }
    }
}
