/*
 * A fixed dialog that sets the live cast's volume and starts it for the current lesson through one
 * LiveCastHost, then mutes, unmutes and stops on that same host. currentVolume is shared across
 * the members: drags on the bar set it, the start button applies it, SetMute leaves it alone so
 * SetCurrentVolume can restore it, and CloseLive disposes the form once the host stops.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LiveCast;

namespace EvdeTix
{
    /// <summary>
    /// 直播窗口：调好音量后开始直播，直播中可静音、恢复音量和关闭直播
    /// </summary>
    public class LiveForm : Form
    {
        private readonly LiveCastHost host = new LiveCastHost();
        private readonly VolumeBar volumeBar;
        // The volume that SetCurrentVolume restores after SetMute.
        private int currentVolume;

        public LiveForm()
        {
            Text = RainData.Properties.Resources.startonlive;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 110);

            // Starts from the host's own volume, so pressing start without touching the bar keeps
            // that level.
            currentVolume = host.Volume;
            volumeBar = new VolumeBar { Location = new Point(20, 24), Size = new Size(280, 16) };
            // Pressing or dragging on the bar sets the volume at that point.
            volumeBar.MouseDown += VolumeBar_Mouse;
            volumeBar.MouseMove += VolumeBar_Mouse;
            var startBtn = new Button { Text = RainData.Properties.Resources.startonlive, Location = new Point(120, 64), Size = new Size(88, 28) };
            startBtn.Click += StartBtn_Click;
            var closeBtn = new Button { Text = RainData.Properties.Resources.String_MESSAGEWINDOW_CLOSEBTN_TEXT, Location = new Point(212, 64), Size = new Size(88, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(volumeBar);
            Controls.Add(startBtn);
            Controls.Add(closeBtn);
            AcceptButton = startBtn;
            CancelButton = closeBtn;
            Shown += (s, e) => volumeBar.Repaint(currentVolume);
        }

        /// <summary>
        /// 只有正在上课时才能直播
        /// </summary>
        public bool CheckPermission()
        {
            return Globals.ThisAddIn.ActiveLesson != null;
        }

        private void StartBtn_Click(object sender, EventArgs e)
        {
            // Start runs only after the volume is set, since && skips it when SetVolume fails, and
            // only a successful start closes the dialog with Yes.
            if (host.SetVolume(currentVolume) && host.Start(Globals.ThisAddIn.ActiveLesson.ID))
                DialogResult = DialogResult.Yes;
        }

        private void VolumeBar_Mouse(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            // Maps the pointer's x across the bar's width to 0 to 100 and clamps drags past its
            // edges; for example x 140 on a 280-wide bar gives 50, and x -10 gives 0.
            int volume = Math.Max(0, Math.Min(100, e.X * 100 / volumeBar.Width));
            if (host.SetVolume(volume))
            {
                currentVolume = volume;
                volumeBar.Repaint(volume);
            }
        }

        /// <summary>
        /// 关闭直播；没有在直播时返回 false
        /// </summary>
        public bool CloseLive()
        {
            // When Stop fails, the form is left undisposed and still usable.
            if (!host.Stop())
                return false;
            Dispose();
            return true;
        }

        /// <summary>
        /// 直播静音
        /// </summary>
        public bool SetMute()
        {
            // Muting sets the host to 0 but keeps currentVolume for SetCurrentVolume to send back;
            // both return false when the host is not live.
            if (!host.IsLive || !host.SetVolume(0))
                return false;
            volumeBar.Repaint(0);
            return true;
        }

        /// <summary>
        /// 取消静音，恢复静音前的音量
        /// </summary>
        public bool SetCurrentVolume()
        {
            if (!host.IsLive || !host.SetVolume(currentVolume))
                return false;
            volumeBar.Repaint(currentVolume);
            return true;
        }
    }
}
