/*
 * Runs the teacher-side controls laid over a slide show: starting, stopping and muting a live
 * session, the QR code panel, the floating app button and its box, and a shared whiteboard. The QR
 * panel and the app button are dragged with mouse handlers on the overlay canvas, and the canvas
 * background is switched to an almost transparent brush while a drag runs or the box is open.
 * Whiteboard pages are InkCanvas surfaces; each finished stroke is sent to the server and to
 * students, then flattened into a per-board bitmap and removed from the canvas. NewWhitePage must
 * run before strokes are drawn, since it sets the cursor, drawing attributes, handlers and the
 * board ID in the page Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Rain.Data;
using RainData.Properties;

namespace Rain
{
    public partial class DanmakuCurtain : UserControl, IWin
    {
        /// <summary>
        /// Stores the mute flag and updates the indicator view-model and the mute button together.
        /// In each state the button's text and image are set to the other pair of resources from
        /// the indicator's, and the indicator's content is shown either way.
        /// </summary>
        private void SwitchMuteStatus(bool mute)
        {
            liveMute = mute;
            if (liveMute == true)
            {
                MCBVM.IconImage = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.livemute);
                MCBVM.Content = RainData.Properties.Resources.live_mute;
                MCBVM.ShowContent = true;
                MuteBtn.Text = RainData.Properties.Resources.off_mute;
                MuteBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.offmute);
            }
            else
            {
                MCBVM.IconImage = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.onlive);
                MCBVM.Content = RainData.Properties.Resources.on_live;
                MCBVM.ShowContent = true;
                MuteBtn.Text = RainData.Properties.Resources.onmute;
                MuteBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.mute);
            }
        }

        /// <summary>
        /// Stores the whiteboard flag and swaps the whiteboard button's text and image between two
        /// resource pairs; nothing else changes here.
        /// </summary>
        private void SwitchBoardStatus(bool open)
        {
            whiteBoardOpen = open;
            if (open == true)
            {
                WhiteBoardBtn.Text = RainData.Properties.Resources.offwhiteboards;
                WhiteBoardBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.offwhiteboard);
            }
            else
            {
                WhiteBoardBtn.Text = RainData.Properties.Resources.whiteboards;
                WhiteBoardBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.whiteboard);
            }
        }

        /// <summary>
        /// Starts or stops the live session from one button. Starting shows the live dialog, and
        /// only a Yes result sets liveON; any other result discards the form. Stopping only clears
        /// liveON when the form reports a successful close, so a failed close leaves the live state
        /// and its UI as they were.
        /// </summary>
        private void LiveBtn_Click(object sender, RoutedEventArgs e)
        {
            MCBVM.BoxOpen = false;
            if (!liveON)
            {
                // Runs synchronously on the UI dispatcher, so liveON is already settled when
                // SwitchLiveStatus is checked below.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // Exceptions from creating the form, the permission check or the dialog
                        // are swallowed, so a failure leaves liveON false and the UI unchanged.
                        _LiveForm = new EvdeTix.LiveForm();
                        if (_LiveForm.CheckPermission() == true)
                        {
                            _LiveForm.TopMost = true;
                            if (_LiveForm.ShowDialog() == System.Windows.Forms.DialogResult.Yes)
                                liveON = true;
                            else
                                _LiveForm = null;
                        }
                    }
                    catch { }
                    // After the dialog, focus goes back to the slide show window when no visible
                    // element is showing; otherwise the other activation call is made with false.
                    try
                    {
                        if (VisibleElement == null || VisibleElement.Visibility != Visibility.Visible)
                            ActiveSlideShowWnd();
                        else
                            EvdeTix.Globals.ThisAddIn.NTWinActivate(false);
                    }
                    catch { }
                }));
                if (liveON == true) SwitchLiveStatus(liveON);
            }
            else if (_LiveForm != null && _LiveForm.CloseLive() == true)
            {
                liveON = false;
                SwitchLiveStatus(liveON);
            }
        }

        /// <summary>
        /// Changes the mute state only when the matching call on the live form returns true, then
        /// refreshes the UI in both cases so the buttons always reflect liveMute. Does nothing when
        /// no live form exists.
        /// </summary>
        private void LiveMuteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_LiveForm != null)
            {
                MCBVM.BoxOpen = false;
                if ((!liveMute && _LiveForm.SetMute()) || (liveMute && _LiveForm.SetCurrentVolume()))
                {
                    liveMute = !liveMute;
                }
                SwitchMuteStatus(liveMute);
            }
        }

        /// <summary>
        /// Closes the session through the form without touching liveON or the UI; the return value
        /// of CloseLive is not used here.
        /// </summary>
        public void CloseLive()
        {
            if (liveON && _LiveForm != null)
                _LiveForm.CloseLive();
        }

        /// <summary>
        /// Loads the QR image and invite code from the active lesson when there is one, then resets
        /// the panel to its minimum size and puts it in the bottom-right corner of the scaled
        /// canvas. With no active lesson the previous image and code stay.
        /// </summary>
        public void SetQRCodePanel(bool zoomVisible)
        {
            if (EvdeTix.Globals.ThisAddIn.ActiveLesson != null)
            {
                qrImage.Source = EvdeTix.Globals.ThisAddIn.ActiveLesson.QRCVM.QRcodeImage;
                codeTxt.Text = EvdeTix.Globals.ThisAddIn.ActiveLesson.QRCVM.InviteCode;
            }
            if (zoomVisible)
                showqrcodeBtn.Visibility = Visibility.Visible;
            else
                showqrcodeBtn.Visibility = Visibility.Hidden;
            QRCodePanel.Width = qrMinWidth;
            QRCodePanel.Height = qrMinHeight;
            // Left and top are the canvas width and height minus the panel size, so the panel's
            // right and bottom edges touch the canvas edges.
            Canvas.SetLeft(QRCodePanel, CVM.WidthScale - QRCodePanel.Width);
            Canvas.SetTop(QRCodePanel, CVM.HeightScale - QRCodePanel.Height);
            QRCodePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only acts when the problem has a result model; ProblemSlide.Problem itself is read
        /// without a null check.
        /// </summary>
        private void ShowAnswer_Click(object sender, RoutedEventArgs e)
        {
            var problem = ProblemSlide.Problem;
            if (problem.RM != null)
            {
                problem.RM.ShowAnswer = true;
                SAVM.ShowDetail = true;
                // Change(0, 3000) fires the chart update timer at once and then every 3 seconds.
                colChartUpdateTimer.Change(0, 3000);
            }
        }

        public void HideCodePanelZoomBtn()
        {
            showqrcodeBtn.Visibility = Visibility.Hidden;
        }

        public void HideQRCodePanel()
        {
            QRCodePanel.Visibility = Visibility.Hidden;
        }

        private void QRCodePanelScale_Click(object sender, RoutedEventArgs e)
        {
            EvdeTix.Globals.ThisAddIn.ShowQRCode(99);
        }

        /// <summary>
        /// Hides the panel and hands focus back to the slide show window only when it was active.
        /// </summary>
        private void QRCodePanelClose_Click(object sender, RoutedEventArgs e)
        {
            QRCodePanel.Visibility = Visibility.Hidden;
            if (SWndActive)
            {
                ActiveSlideShowWnd();
            }
        }

        #region QRCodePanelDragAndScale

        /// <summary>
        /// Width in canvas units of the strip along each edge of the QR panel that counts as an
        /// edge or corner hit.
        /// </summary>
        private const double BORDER_WIDTH = 10;

        /// <summary>
        /// Classifies a point against the panel's canvas rectangle: outside gives None, within
        /// BORDER_WIDTH of a side gives that side, within it of two sides gives the corner, and
        /// anything else is Body. Left and right strips are tested before top and bottom, so a
        /// corner wins over a plain side. Example: panel at left 100, top 50, size 200 by 150;
        /// point (105, 55) gives UL, (150, 195) gives B since 200 − 195 is below 10, and (150, 100)
        /// gives Body.
        /// </summary>
        private HitType SetHitType(Grid rect, System.Windows.Point point)
        {
            double left = Canvas.GetLeft(rect);
            double top = Canvas.GetTop(rect);
            double right = left + rect.Width;
            double bottom = top + rect.Height;
            if (point.X < left) return HitType.None;
            if (point.X > right) return HitType.None;
            if (point.Y < top) return HitType.None;
            if (point.Y > bottom) return HitType.None;

            if (point.X - left < BORDER_WIDTH)
            {
                if (point.Y - top < BORDER_WIDTH) return HitType.UL;
                if (bottom - point.Y < BORDER_WIDTH) return HitType.LL;
                return HitType.L;
            }
            if (right - point.X < BORDER_WIDTH)
            {
                if (point.Y - top < BORDER_WIDTH) return HitType.UR;
                if (bottom - point.Y < BORDER_WIDTH) return HitType.LR;
                return HitType.R;
            }
            if (point.Y - top < BORDER_WIDTH) return HitType.T;
            if (bottom - point.Y < BORDER_WIDTH) return HitType.B;
            return HitType.Body;
        }

        /// <summary>
        /// Maps the current hit type to a cursor: hand for the body, diagonal arrows for the four
        /// corners, and the arrow for None and for the L, R, T and B side hits, which fall through
        /// the switch. The cursor is only set when it differs.
        /// </summary>
        private void SetMouseCursor()
        {
            Cursor desired_cursor = System.Windows.Input.Cursors.Arrow;
            switch (MouseHitType)
            {
                case HitType.None:
                    desired_cursor = System.Windows.Input.Cursors.Arrow;
                    break;
                case HitType.Body:
                    desired_cursor = System.Windows.Input.Cursors.Hand;
                    break;
                case HitType.UL:
                case HitType.LR:
                    desired_cursor = System.Windows.Input.Cursors.SizeNWSE;
                    break;
                case HitType.UR:
                case HitType.LL:
                    desired_cursor = System.Windows.Input.Cursors.SizeNESW;
                    break;
            }
            if (this.Cursor != desired_cursor) this.Cursor = desired_cursor;
        }

        /// <summary>
        /// Closes the app box on any canvas press, then starts a drag only if the press lands on
        /// the QR panel. The hit type found here decides for the whole drag whether the panel moves
        /// or which corner resizes it.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (MCBVM.BoxOpen)
            {
                MCBVM.BoxOpen = false;
            }
            MouseHitType = SetHitType(QRCodePanel, Mouse.GetPosition(mCanvas));
            SetMouseCursor();
            if (MouseHitType == HitType.None) return;
            // An alpha of 1 leaves the canvas nearly invisible while still giving it a painted
            // background for the rest of the drag; MouseUp puts back the transparent brush.
            mCanvas.Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            LastPoint = Mouse.GetPosition(mCanvas);
            DragInProgress = true;
        }

        /// <summary>
        /// Without a drag, only refreshes the hit type and cursor as the mouse hovers. During a
        /// drag with the left button held, it moves or resizes the panel by the mouse travel since
        /// LastPoint.
        /// </summary>
        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!DragInProgress)
            {
                MouseHitType = SetHitType(QRCodePanel, Mouse.GetPosition(mCanvas));
                SetMouseCursor();
            }
            else
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    System.Windows.Point Mouse_Position = Mouse.GetPosition(mCanvas);
                    double mouse_dx = Mouse_Position.X - LastPoint.X;
                    double mouse_dy = Mouse_Position.Y - LastPoint.Y;
                    double new_x = Canvas.GetLeft(QRCodePanel);
                    double new_y = Canvas.GetTop(QRCodePanel);
                    double new_wid = QRCodePanel.Width;
                    double new_hgt = QRCodePanel.Height;

                    // For corner resizing the larger component of the travel is cut down to the
                    // smaller one's size, keeping its sign, so width and height change by the same
                    // amount. Example: dx = 6, dy = −2 gives xMove = 6 / 6 × 2 = 2 and yMove = −2.
                    double xMove, yMove;
                    double absMouseX = Math.Abs(mouse_dx);
                    double absMouseY = Math.Abs(mouse_dy);
                    xMove = mouse_dx;
                    yMove = mouse_dy;
                    if (absMouseX < absMouseY)
                    {
                        yMove = absMouseY / mouse_dy * absMouseX;
                    }
                    else
                    {
                        xMove = absMouseX / mouse_dx * absMouseY;
                    }

                    switch (MouseHitType)
                    {
                        case HitType.Body:
                            new_x += mouse_dx;
                            new_y += mouse_dy;
                            break;
                        // The upper-left corner moves the origin by the travel and shrinks the
                        // size by the same amount, which keeps the lower-right corner fixed; the
                        // other corners adjust only the edges they touch.
                        case HitType.UL:
                            new_x += xMove;
                            new_y += yMove;
                            new_wid -= xMove;
                            new_hgt -= yMove;
                            break;
                        case HitType.UR:
                            new_y += yMove;
                            new_wid += xMove;
                            new_hgt -= yMove;
                            break;
                        case HitType.LR:
                            new_wid += xMove;
                            new_hgt += yMove;
                            break;
                        case HitType.LL:
                            new_x += xMove;
                            new_wid -= xMove;
                            new_hgt += yMove;
                            break;
                    }
                    // The whole step is dropped when the new size is below the minimum or the
                    // height exceeds the canvas height. LastPoint is then left as is, so the next
                    // move measures from the last accepted point.
                    if (new_wid >= qrMinWidth && new_hgt >= qrMinHeight && new_hgt <= CVM.HeightScale)
                    {
                        Canvas.SetLeft(QRCodePanel, new_x);
                        Canvas.SetTop(QRCodePanel, new_y);
                        QRCodePanel.Width = new_wid;
                        QRCodePanel.Height = new_hgt;
                        LastPoint = Mouse_Position;
                    }
                }
            }
        }

        /// <summary>
        /// Ends any drag and puts back the transparent background, whether or not a drag was
        /// running.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DragInProgress = false;
            mCanvas.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
        }
        #endregion

        #region MagicBox

        /// <summary>
        /// Starts dragging the app button only while the box is closed. The mouse is captured so
        /// moves keep arriving off the button, and the start position is saved in mouseDPos for
        /// AppBox_Click to tell a click from a drag.
        /// </summary>
        private void MagicBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!MCBVM.BoxOpen)
            {
                source = sender as UIElement;
                System.Windows.Input.Mouse.Capture(source);
                captured = true;
                AppBVM.MouseCapture = true;
                x_shape = Canvas.GetLeft(source);
                x_canvas = e.GetPosition(mCanvas).X;
                y_shape = Canvas.GetTop(source);
                y_canvas = e.GetPosition(mCanvas).Y;
                mouseDPos.X = x_shape;
                mouseDPos.Y = y_shape;
            }
        }

        /// <summary>
        /// Moves the captured element by the mouse travel. x_shape and y_shape always take in the
        /// travel, but the element only moves while its left stays between 0 and WidthScale − 60
        /// and its top between 0 and HeightScale − 60.
        /// </summary>
        private void MagicBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (captured)
            {
                double x = e.GetPosition(mCanvas).X;
                double y = e.GetPosition(mCanvas).Y;
                x_shape += (x - x_canvas);
                if (x_shape >= 0 && x_shape <= CVM.WidthScale - 60)
                {
                    Canvas.SetLeft(source, x_shape);
                }
                x_canvas = x;
                y_shape += (y - y_canvas);
                if (y_shape >= 0 && y_shape <= CVM.HeightScale - 60)
                {
                    Canvas.SetTop(source, y_shape);
                }
                y_canvas = y;
            }
        }

        /// <summary>
        /// Releases capture and snaps the app button to the nearer side, 8 units from the edge: a
        /// left under half the canvas width snaps left, otherwise its right edge goes 8 from the
        /// right. Focus returns to the slide show window unless the box is open.
        /// </summary>
        private void MagicBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            captured = false;
            AppBVM.MouseCapture = false;
            if (Canvas.GetLeft(appBtn) < CVM.WidthScale / 2)
            {
                Canvas.SetLeft(appBtn, 8);
            }
            else
            {
                Canvas.SetLeft(appBtn, CVM.WidthScale - appBtn.Width - 8);
            }
            if (!MCBVM.BoxOpen)
                ActiveSlideShowWnd();
        }

        #endregion

        #region AppBox
        /// <summary>
        /// Opens the box only when the button lies within 2 units of where the press started on
        /// both axes, so a drag that moved it does not open the box.
        /// </summary>
        private void AppBox_Click(object sender, RoutedEventArgs e)
        {
            if (Math.Abs(Canvas.GetLeft(sender as Button) - mouseDPos.X) < 2 && Math.Abs(Canvas.GetTop(sender as Button) - mouseDPos.Y) < 2)
            {
                MCBVM.BoxOpen = true;
            }
        }

        /// <summary>
        /// When the value becomes true the canvas goes back to a transparent background and focus
        /// returns to the slide show window if it was active. When it becomes false the canvas gets
        /// the alpha-1 background and the box panel is placed at the app button's position, clamped
        /// so a 192 by 150 box stays on the canvas.
        /// </summary>
        private void AppVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
            {
                mCanvas.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
                if (SWndActive)
                {
                    ActiveSlideShowWnd();
                }
            }
            else
            {
                mCanvas.Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));

                double x = Canvas.GetLeft(appBtn);
                double y = Canvas.GetTop(appBtn);
                // Example: with WidthScale 1920 and the button at x = 1800, 1800 + 192 exceeds
                // 1920, so x becomes 1920 − 192 − 3 = 1725. A bottom overflow sets y to
                // HeightScale − 150 with no extra margin.
                if (x + 192 > CVM.WidthScale)
                    x = CVM.WidthScale - 192 - 3;
                else if (x <= 0)
                    x = 3;
                if (y + 150 > CVM.HeightScale)
                    y = CVM.HeightScale - 150;
                else if (y <= 0)
                    y = 3;
                Canvas.SetLeft(boxPanel, x);
                Canvas.SetTop(boxPanel, y);
            }
        }


        #endregion

        #region WhiteBoard

        /// <summary>
        /// Reads both controls through Dispatcher.Invoke, so other threads can call it; it is true
        /// only when the board grid is visible and the switch is checked.
        /// </summary>
        internal bool WhiteBoardVisible
        {
            get
            {
                bool ret = false;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ret = boardGrid.Visibility == Visibility.Visible && boardSwitchBtn.IsChecked == true;
                }));
                return ret;
            }
        }

        /// <summary>
        /// Fills the pen sizes, eraser sizes and colours and loads the cursors from application
        /// resources. Default selections are the first pen size (10), the first eraser size (16)
        /// and the last colour, and the drawing attributes are set to match: black, 10 by 10.
        /// </summary>
        private void InitWhiteBoardTool()
        {
            List<double> lcircles = new List<double> { 10, 16, 24 };
            List<double> ecircles = new List<double> { 16, 24, 32 };
            List<Brush> lrects = new List<Brush>();
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 208, 2, 27)));      // #D0021B
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 254, 163, 0)));     // #FEA300
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 248, 231, 28)));    // #F8E71C
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 126, 211, 33)));    // #7ED321
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 80, 150, 245)));    // #5096F5
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 144, 19, 254)));    // #9013FE
            lrects.Add(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0)));         // #000000
            // Keys are a pen width plus "_" plus a colour index, which covers all 21 pairs of the
            // widths 10, 16 and 24 with indices 0 to 6; the bare keys 16, 24 and 32 match the
            // three eraser sizes. NewWhitePage looks cursors up in this form, so a new width or
            // colour needs its cursor files and keys added.
            cursorDict = new Dictionary<string, System.Windows.Input.Cursor>();
            cursorDict.Add("16", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_0", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_0.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_1", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_1.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_2", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_2.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_3", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_3.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_4", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_4.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_5", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_5.cur", UriKind.Relative)).Stream));
            cursorDict.Add("10_6", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/10_6.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_0", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_0.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_1", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_1.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_2", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_2.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_3", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_3.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_4", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_4.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_5", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_5.cur", UriKind.Relative)).Stream));
            cursorDict.Add("16_6", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/16_6.cur", UriKind.Relative)).Stream));
            cursorDict.Add("32", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/32.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_0", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_0.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_1", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_1.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_2", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_2.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_3", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_3.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_4", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_4.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_5", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_5.cur", UriKind.Relative)).Stream));
            cursorDict.Add("24_6", new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Resource/Cursor/24_6.cur", UriKind.Relative)).Stream));
            this.ecircles.ItemsSource = ecircles;
            this.ecircles.SelectedIndex = 0;
            this.rects.ItemsSource = lrects;
            this.rects.SelectedIndex = this.rects.Items.Count - 1;
            this.circles.ItemsSource = lcircles;
            this.circles.SelectedIndex = 0;

            dattribute.Color = Color.FromArgb(255, 0, 0, 0);
            dattribute.Width = 10;
            dattribute.Height = 10;
        }

        /// <summary>
        /// Starts a blank page: a new empty bitmap the size of the scaled canvas, the cursor for
        /// the current width and colour (width 10 with colour 6 gives key "10_6"), and the stroke
        /// handlers. It then asks the server for a board and, on success, stores the board ID in
        /// the page Tag and tells students.
        /// </summary>
        private void NewWhitePage()
        {
            curPage.Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            curBitmap = new System.Drawing.Bitmap((int)CVM.WidthScale, (int)CVM.HeightScale);
            boardImage.Source = ImageUtils.BitmapToImageSource(curBitmap);
            curPage.UseCustomCursor = true;
            curPage.Cursor = cursorDict[(int)dattribute.Width + "_" + rects.SelectedIndex];
            curPage.DefaultDrawingAttributes = dattribute;
            // Each new page runs this again on the same canvas: the handlers are taken off first so a
            // stroke is sent once, not once per page.
            curPage.MouseLeftButtonUp -= CanvasStrokes_MouseLeftButtonUp;
            curPage.MouseLeftButtonDown -= CanvasStrokes_MouseLeftButtonDown;
            curPage.PreviewMouseLeftButtonDown -= CanvasStrokes_PreviewMouseLeftButtonDown;
            curPage.MouseLeftButtonUp += new MouseButtonEventHandler(CanvasStrokes_MouseLeftButtonUp);
            curPage.MouseLeftButtonDown += new MouseButtonEventHandler(CanvasStrokes_MouseLeftButtonDown);
            curPage.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(CanvasStrokes_PreviewMouseLeftButtonDown);
            // Both numbers are the count of cached boards plus one, so the label shows the new
            // page as the last one.
            pageNLabel.Content = string.Format("{0}/{1}", bitmapDict.Count + 1, bitmapDict.Count + 1);

            EvdeTix.Globals.ThisAddIn.NTWinActivate(true);

            var user = EvdeTix.Globals.ThisAddIn.ActiveUser;
            var ret = EvdeTix.Utils.PostJSON("/api/lesson/file_sharing/create_share_board_track", new { user_id = user.UserID, user_auth = user.Auth, client_ver = "1.3", language = ResourcesManager.CurrentUsedCultureName, lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, width = CVM.WidthScale, height = CVM.HeightScale }, 100000, 0, 0);
            // When the request fails or the returned ID is not above zero, Tag keeps its previous
            // value and later strokes use that board ID, or 0 when Tag is null, since
            // Convert.ToInt32 maps null to 0.
            if (ret.OK)
            {
                var r = new RainDataRet();
                JsonConvert.PopulateObject(ret.Response, r);
                var bInfo = new BoardInfo();
                JsonConvert.PopulateObject(r.Data.ToString(), bInfo);
                if (bInfo.BoardID > 0)
                {
                    curPage.Tag = bInfo.BoardID;
                    EvdeTix.Globals.ThisAddIn.RainMessager.Send(new { tp = "newboard", lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, page = 1, width = CVM.WidthScale, height = CVM.HeightScale, newBoardID = bInfo.BoardID });
                }
            }
        }

        /// <summary>
        /// Records the stroke start in milliseconds from 1970-01-01 taken from the local clock and
        /// resets endDT to match. The preview handler still runs when the ink canvas handles the
        /// press itself; the bubbling handler below does the same work.
        /// </summary>
        private void CanvasStrokes_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MCBVM.BoxOpen)
            {
                MCBVM.BoxOpen = false;
            }
            DateTime startTime = new DateTime(1970, 1, 1);
            TimeSpan span = DateTime.Now - startTime;
            startDT = (long)(span.TotalMilliseconds);
            endDT = startDT;
        }

        private void CanvasStrokes_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MCBVM.BoxOpen)
            {
                MCBVM.BoxOpen = false;
            }
            DateTime startTime = new DateTime(1970, 1, 1);
            TimeSpan span = DateTime.Now - startTime;
            startDT = (long)(span.TotalMilliseconds);
            endDT = startDT;
        }

        /// <summary>
        /// Handles a finished stroke: ignores a release with no strokes, drops a lone first eraser
        /// stroke, sends the last stroke's points as "write" or "erase", then flattens the canvas
        /// into the board bitmap. Because CacheToImage clears the strokes each time, the last
        /// stroke is normally the only one.
        /// </summary>
        private void CanvasStrokes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (curPage.Strokes.Count == 0)
                return;
            DateTime startTime = new DateTime(1970, 1, 1);
            TimeSpan span = DateTime.Now - startTime;
            endDT = (long)(span.TotalMilliseconds);
            int bID = Convert.ToInt32(curPage.Tag);
            var stroke = curPage.Strokes.Last();
            // An eraser stroke on a page with nothing drawn yet (no stroke and nothing cached for
            // its board) is dropped and nothing is sent or cached.
            if (curPage.Strokes.Count == 1 && stroke.DrawingAttributes.Color == eraseColor && !bitmapDict.ContainsKey(bID))
            {
                curPage.Strokes.RemoveAt(0);
                return;
            }
            var hColor = stroke.DrawingAttributes.Color;
            if (stroke != null && stroke.StylusPoints.Count > 0)
            {
                string s_type = "write";
                if (stroke.DrawingAttributes.Color == eraseColor)
                {
                    s_type = "erase";
                }
                // Every point receives the same line width and height, its own pressure and a UTC
                // tick stamp taken while this loop runs, not when the point was drawn.
                List<StrokePoint> sp = new List<StrokePoint>();
                for (int i = 0; i < stroke.StylusPoints.Count; i++)
                {
                    var spoint = new StrokePoint(stroke.StylusPoints[i].X, stroke.StylusPoints[i].Y, stroke.DrawingAttributes.Width, stroke.DrawingAttributes.Height, stroke.StylusPoints[i].PressureFactor, DateTime.UtcNow.Ticks);
                    sp.Add(spoint);
                }
                SendStroke(s_type, bID, sp, hColor);
            }
            CacheToImage(curPage);
        }

        /// <summary>
        /// Renders the ink canvas at 96 DPI, merges the result over the current page bitmap, shows
        /// the merged image and clears the strokes, so finished ink exists only in the bitmap. The
        /// bitmap is then stored or replaced under the board ID from the page Tag.
        /// </summary>
        public void CacheToImage(InkCanvas inkCanvas)
        {
            System.Windows.Media.Imaging.RenderTargetBitmap rtb = new RenderTargetBitmap((int)inkCanvas.ActualWidth, (int)inkCanvas.ActualHeight, 96d, 96d, PixelFormats.Default);
            rtb.Render(inkCanvas);
            var bmp = ImageUtils.RTB2Bitmap(rtb);
            curBitmap = ImageUtils.MergeBitmaps(curBitmap, bmp);
            boardImage.Source = ImageUtils.BitmapToImageSource(curBitmap);
            inkCanvas.Strokes.Clear();
            int bID = Convert.ToInt32(curPage.Tag);
            if (!bitmapDict.ContainsKey(bID))
            {
                bitmapDict.Add(bID, curBitmap);
            }
            else
            {
                bitmapDict[bID] = curBitmap;
            }

        }

        public void ClearBoard(bool showToast)
        {
            // The strokes, the cached bitmap of this board and the board image are cleared;
            // students receive "boardclear" with the board ID and a millisecond timestamp.
            curPage.Strokes.Clear();
            // The board's cache entry is replaced only if it already exists; a board with nothing
            // cached gets no entry here.
            curBitmap = new System.Drawing.Bitmap((int)CVM.WidthScale, (int)CVM.HeightScale);
            boardImage.Source = ImageUtils.BitmapToImageSource(curBitmap);
            if (showToast)
            {
                ShowToast(RainData.Properties.Resources.clearboard, 3);
            }
            int bID = Convert.ToInt32(curPage.Tag);
            if (bitmapDict.ContainsKey(bID))
            {
                bitmapDict[bID] = curBitmap;
            }
            // DT is milliseconds since 1970-01-01 taken from the local clock, as with the stroke
            // times.
            DateTime startTime = new DateTime(1970, 1, 1);
            TimeSpan span = DateTime.Now - startTime;
            DT = (long)(span.TotalMilliseconds);
            var m = new
            {
                tp = "boardclear",
                lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID,
                bID,
                DT,
            };
            EvdeTix.Globals.ThisAddIn.RainMessager.Send(m);
        }
        /// <summary>
        /// Builds one "touchdata" message with the stroke type, board ID, points, colour, start
        /// time and duration, posts it to the server for the board, then sends the same object to
        /// students. The colour string keeps only red, green and blue as two hex digits each, so R
        /// 208, G 2, B 27 gives "#D0021B" and alpha is dropped.
        /// </summary>
        public void SendStroke(string s_type, int id, List<StrokePoint> sp, Color c)
        {
            string color = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            var user = EvdeTix.Globals.ThisAddIn.ActiveUser;

            // elapsedDT is endDT − startDT, the milliseconds between pressing and releasing for
            // the stroke; it depends on the mouse handlers having set both fields first.
            var m = new
            {
                tp = "touchdata",
                lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID,
                datatype = s_type,
                bID = id,
                SP = sp,
                color,
                startDT,
                elapsedDT = endDT - startDT
            };
            var ret = EvdeTix.Utils.PostJSON("/api/lesson/file_sharing/update_share_board_track", new { user_id = user.UserID, user_auth = user.Auth, client_ver = "1.3", language = ResourcesManager.CurrentUsedCultureName, lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, board_id = id, message = m }, 100000, 0, 0);
            EvdeTix.Globals.ThisAddIn.RainMessager.Send(m);
        }


        #endregion
    }
}
