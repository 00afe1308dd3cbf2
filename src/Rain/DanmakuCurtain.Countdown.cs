/*
 * Runs the countdown for the problem last sent: SendProblem hides the problem menu and shows the
 * full time limit as HH:MM:SS. A one-second DispatcherTimer then recomputes the remaining time
 * from a Stopwatch until it runs out, when it shows the ended label and restores the menu.
 * problemLimit must be set before SendProblem is called, and the previous timer is stopped so only
 * the latest countdown drives CDVM.
 */
using Newtonsoft.Json;
using Rain;
using Rain.Controls;
using Rain.Controls.LoadingControl;
using Rain.PieControls;
using RainData;
using RainUtils;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Rain
{
    public partial class DanmakuCurtain : UserControl, IWin
    {
        /// <summary>
        /// The time limit of the problem last sent, in seconds.
        /// </summary>
        private class ProblemLimit { public int Time; }
        private ProblemLimit problemLimit;
        private DispatcherTimer curTimer;
        private Stopwatch _stopW;

        private void SendProblem()
        {
            Dispatcher.Invoke(new SendDelegate(() =>
            {
                SwitchProbMenu(false);

                CDVM.Ended = false;
                // Splits the seconds into hours, minutes and seconds, e.g. 3725 gives 01:02:05.
                var cdt = problemLimit.Time;
                var h = cdt / 3600;
                cdt = cdt % 3600;
                var m = cdt / 60;
                var s = cdt % 60;
                CDVM.CDTime = string.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);

                // Stop the old countdown first so two timers never write CDTime at once.
                curTimer?.Stop();
                curTimer = new DispatcherTimer();

                var ended = false;
                _stopW = new Stopwatch();
                _stopW.Start();

                curTimer.Tick += (t, k) =>
                {
                    if (!ended)
                    {
                        // Remaining time comes from the stopwatch rather than from counting ticks,
                        // so late ticks don't drift; problemLimit.Time is read again on each tick.
                        var elap = (int) _stopW.Elapsed.TotalSeconds;
                        var diff = problemLimit.Time - elap;
                        // Ends only once elapsed time exceeds the limit, so 00:00:00 stays shown
                        // for one tick before the ended label.
                        if (diff < 0)
                        {
                            ended = true;
                            _stopW.Stop();
                            curTimer.Stop();
                            Dispatcher.Invoke(() =>
                            {
                                CDVM.CDTime = LHO.GetMsgLableValue("problemended");
                                CDVM.Ended = ended = true;
                                SwitchProbMenu(true);
                            });

                            return;
                        }
                        h = diff / 3600;
                        diff = diff % 3600;
                        m = diff / 60;
                        s = diff % 60;
                        CDVM.CDTime = string.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);
                    }
                };
                curTimer.Interval = TimeSpan.FromMilliseconds(1000);
                curTimer.Start();
            }));
        }

        private enum HitType
        {
            None,
            Body,
            UL,
            UR,
            LR,
            LL,
            L,
            R,
            T,
            B
        }
    }
}
