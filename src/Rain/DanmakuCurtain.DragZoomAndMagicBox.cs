/*
 * Handles pointer dragging and panning for images, text boxes and a column chart, plus the wiring
 * for a floating toolbox of action buttons. Each drag handler records a start point on mouse down,
 * moves a shared PicTextVM or ColVM translation on mouse move, and clears the start point on mouse
 * up. Every move first works out the position the move would produce, compares it with bounds
 * taken from the parent's size, the content's size and ZoomScale, and applies the move only on
 * axes that stay in range. The toolbox builds ImageVButton instances once and routes their clicks
 * to screenshot, whiteboard, QR code, danmu, live and roll-call handlers. The screenshot result is
 * uploaded on a background thread and reported back through a dispatcher-marshalled toast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvdeTix;
using System.Collections.ObjectModel;
using System.Threading;
using System.IO;
using Rain.Data;
using System.Runtime;
using Rain.Conf;
using InTheHand.Net.Sockets;
using System.Windows.Input.StylusPlugIns;
using System.Runtime.InteropServices;
using EvdeTix.Pot;
using RainData;
using System.Windows.Controls.Primitives;

namespace Rain
{
    public partial class DanmakuCurtain : UserControl, IWin
    {
        /// <summary>
        /// Pans a zoomed, possibly rotated image while the left button is held and a start point
        /// exists. The delta since the last event is divided by ZoomScale before it is added to
        /// TranslateX/Y, so the stored translation is in unscaled units. The bounds check instead
        /// multiplies the translation back by ZoomScale and adds the raw delta, comparing the
        /// proposed on-screen offset. Example: with ZoomScale 2, a 40 px move right adds 20 to
        /// TranslateX, and the checked offset is TranslateX*2 + 40.
        /// </summary>
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && startPoint.HasValue)
            {
                Image im = sender as Image;
                Grid imParent = im.Parent as Grid;
                curPoint = e.GetPosition(imParent);
                ptVM = imParent.Tag as PicTextVM;
                double xOffset, yOffset, minXOffset, maxXOffset, minYOffset, maxYOffset;
                // Margin in pixels that the image may be pushed past the parent's half-extent
                // before an axis stops moving.
                double remainSpace = 100.0;
                double hGap = (curPoint.Value.X - startPoint.Value.X) / ptVM.ZoomScale;
                double vGap = (curPoint.Value.Y - startPoint.Value.Y) / ptVM.ZoomScale;
                // Picks a quarter-turn from RotateAngle: 0, 90, 180 and 270 map to cases 0 to 3,
                // and 450 wraps to case 1. A negative angle gives a negative remainder, reaches
                // default, and the image does not move.
                switch (((int)ptVM.RotateAngle / 90) % 4)
                {
                    case 0:
                        xOffset = ptVM.TranslateX * ptVM.ZoomScale + (curPoint.Value.X - startPoint.Value.X);
                        yOffset = ptVM.TranslateY * ptVM.ZoomScale + (curPoint.Value.Y - startPoint.Value.Y);
                        // The min and max bounds are always negatives of each other, so the
                        // allowed range is ±|W/2 - w*zoom/2 - 100|. Example: parent width 1000,
                        // image width 400, zoom 3 gives ±|500 - 600 - 100| = ±200.
                        minXOffset = -Math.Abs(-imParent.ActualWidth / 2 + im.ActualWidth / 2 * ptVM.ZoomScale + remainSpace);
                        maxXOffset = Math.Abs(imParent.ActualWidth / 2 - im.ActualWidth / 2 * ptVM.ZoomScale - remainSpace);
                        minYOffset = -Math.Abs(-imParent.ActualHeight / 2 + im.ActualHeight / 2 * ptVM.ZoomScale + remainSpace);
                        maxYOffset = Math.Abs(imParent.ActualHeight / 2 - im.ActualHeight / 2 * ptVM.ZoomScale - remainSpace);

                        // An axis whose proposed offset falls outside its range does not move at
                        // all. It is not clamped, and since startPoint is still advanced below,
                        // that part of the pointer motion is dropped.
                        if (xOffset >= minXOffset && xOffset <= maxXOffset) ptVM.TranslateX += hGap;
                        if (yOffset >= minYOffset && yOffset <= maxYOffset) ptVM.TranslateY += vGap;
                        break;
                    // At 90 degrees the image's width and height swap roles in the bounds. Screen
                    // X motion maps to negative TranslateY, and screen Y motion maps to
                    // TranslateX.
                    case 1:
                        xOffset = (-ptVM.TranslateY) * ptVM.ZoomScale + (curPoint.Value.X - startPoint.Value.X);
                        yOffset = ptVM.TranslateX * ptVM.ZoomScale + (curPoint.Value.Y - startPoint.Value.Y);
                        minXOffset = -Math.Abs(-imParent.ActualWidth / 2 + im.ActualHeight / 2 * ptVM.ZoomScale + remainSpace);
                        maxXOffset = Math.Abs(imParent.ActualWidth / 2 - im.ActualHeight / 2 * ptVM.ZoomScale - remainSpace);
                        minYOffset = -Math.Abs(-imParent.ActualHeight / 2 + im.ActualWidth / 2 * ptVM.ZoomScale + remainSpace);
                        maxYOffset = Math.Abs(imParent.ActualHeight / 2 - im.ActualWidth / 2 * ptVM.ZoomScale - remainSpace);

                        if (xOffset >= minXOffset && xOffset <= maxXOffset) ptVM.TranslateY += -hGap;
                        if (yOffset >= minYOffset && yOffset <= maxYOffset) ptVM.TranslateX += vGap;
                        break;
                    // At 180 degrees both translation axes are inverted, so screen motion is
                    // subtracted.
                    case 2:
                        xOffset = (-ptVM.TranslateX) * ptVM.ZoomScale + (curPoint.Value.X - startPoint.Value.X);
                        yOffset = (-ptVM.TranslateY) * ptVM.ZoomScale + (curPoint.Value.Y - startPoint.Value.Y);
                        minXOffset = -Math.Abs(-imParent.ActualWidth / 2 + im.ActualWidth / 2 * ptVM.ZoomScale + remainSpace);
                        maxXOffset = Math.Abs(imParent.ActualWidth / 2 - im.ActualWidth / 2 * ptVM.ZoomScale - remainSpace);
                        minYOffset = -Math.Abs(-imParent.ActualHeight / 2 + im.ActualHeight / 2 * ptVM.ZoomScale + remainSpace);
                        maxYOffset = Math.Abs(imParent.ActualHeight / 2 - im.ActualHeight / 2 * ptVM.ZoomScale - remainSpace);

                        if (xOffset >= minXOffset && xOffset <= maxXOffset) ptVM.TranslateX += -hGap;
                        if (yOffset >= minYOffset && yOffset <= maxYOffset) ptVM.TranslateY += -vGap;
                        break;
                    // At 270 degrees the axes swap like case 1 but with the opposite signs: screen
                    // X adds to TranslateY and screen Y subtracts from TranslateX.
                    case 3:
                        xOffset = ptVM.TranslateY * ptVM.ZoomScale + (curPoint.Value.X - startPoint.Value.X);
                        yOffset = (-ptVM.TranslateX) * ptVM.ZoomScale + (curPoint.Value.Y - startPoint.Value.Y);
                        minXOffset = -Math.Abs(-imParent.ActualWidth / 2 + im.ActualHeight / 2 * ptVM.ZoomScale + remainSpace);
                        maxXOffset = Math.Abs(imParent.ActualWidth / 2 - im.ActualHeight / 2 * ptVM.ZoomScale - remainSpace);
                        minYOffset = -Math.Abs(-imParent.ActualHeight / 2 + im.ActualWidth / 2 * ptVM.ZoomScale + remainSpace);
                        maxYOffset = Math.Abs(imParent.ActualHeight / 2 - im.ActualWidth / 2 * ptVM.ZoomScale - remainSpace);

                        if (xOffset >= minXOffset && xOffset <= maxXOffset) ptVM.TranslateY += hGap;
                        if (yOffset >= minYOffset && yOffset <= maxYOffset) ptVM.TranslateX += -vGap;
                        break;
                    default:
                        break;
                }
                // Advancing the start point every move makes each delta incremental rather than
                // cumulative from the press.
                this.startPoint = curPoint;
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Clearing the start point stops later MouseMove events from panning until a new
                // press records one.
                startPoint = null;
            }
        }

        /// <summary>
        /// Turns small horizontal scrolls of a left-to-right list into larger steps. The viewer's
        /// Tag holds a step width for a 1366-wide layout, and it is scaled to the current width.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Vertical-only changes and the change caused by this handler's own scroll, which
            // equals adjust and falls inside the 0.5 tolerance, end here or below without
            // scrolling again.
            if (e.HorizontalChange == 0.0) return;
            if (CurList != null && CurList.FlowDirection == FlowDirection.LeftToRight)
            {
                ScrollViewer viewer = sender as ScrollViewer;
                double hOffset = viewer.HorizontalOffset;
                double adjust;
                // Example: Tag 200 with WidthScale 1920 gives adjust ≈ 281.1. A null Tag converts
                // to 0, so the extra step is 0.
                adjust = Convert.ToInt32(viewer.Tag) * CVM.WidthScale / 1366;
                // A change larger than the step plus half a pixel is pushed one more step in the
                // same direction. The follow-up ScrollChanged reports about adjust, which fails
                // this test, so the handler does not recurse.
                if (e.HorizontalChange > adjust + 0.5)
                {
                    hOffset += adjust;
                    viewer.ScrollToHorizontalOffset(hOffset);
                }
                else if (e.HorizontalChange < -adjust - 0.5)
                {
                    hOffset -= adjust;
                    viewer.ScrollToHorizontalOffset(hOffset);
                }
            }
        }


        #region 发帖工具箱
        /// <summary>
        /// Fires a post tool only when its Border is currently enlarged (ScaleX above 1) and the
        /// selected ToolItem is enabled. The Border's RenderTransform must be a ScaleTransform, and
        /// its Tag names the command.
        /// </summary>
        private void PostToolItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Border postToolItem = sender as Border;
            if ((postToolItem.RenderTransform as ScaleTransform).ScaleX > 1.0)
            {
                ToolItem tItem = postToolList.SelectedItem as ToolItem;
                if (tItem != null && tItem.IsEnabled)
                {
                    string tag = postToolItem.Tag.ToString();
                    PostToolItemCmd(tag);
                }
            }
        }


        /// <summary>
        /// Maps a tool tag to the matching post handler. Unknown tags do nothing, and every handler
        /// is called with null sender and args, so those handlers must not read them.
        /// </summary>
        private void PostToolItemCmd(string tag)
        {
            switch (tag)
            {
                case "toolnext":
                    NextPost_Click(null, null);
                    break;
                case "toolprevious":
                    PreviousPost_Click(null, null);
                    break;
                case "toolshowtext":
                    ShowPostText_Click(null, null);
                    break;
                case "toolshowpic":
                    ShowPostPic_Click(null, null);
                    break;
                case "toolsendtoall":
                    SendPost_Click(null, null);
                    break;
                case "toolenlarge":
                    PostEnlarge_Click(null, null);
                    break;
                case "toolnarrow":
                    PostNarrow_Click(null, null);
                    break;
                case "toolrotate":
                    RotatePostPic_Click(null, null);
                    break;
            }
        }

        /// <summary>
        /// Same gate as PostToolItem_MouseDown, but reads the selection from subjToolList and
        /// dispatches to the reply commands.
        /// </summary>
        private void SubjToolItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Border subjToolItem = sender as Border;
            if ((subjToolItem.RenderTransform as ScaleTransform).ScaleX > 1.0)
            {
                ToolItem tItem = subjToolList.SelectedItem as ToolItem;
                if (tItem != null && tItem.IsEnabled)
                {
                    string tag = subjToolItem.Tag.ToString();
                    SubjToolItemCmd(tag);
                }
            }
        }

        /// <summary>
        /// Uses the same tag set as PostToolItemCmd, routed to the reply handlers, also with null
        /// arguments.
        /// </summary>
        private void SubjToolItemCmd(string tag)
        {
            switch (tag)
            {
                case "toolnext":
                    NextReply_Click(null, null);
                    break;
                case "toolprevious":
                    PreviousReply_Click(null, null);
                    break;
                case "toolshowtext":
                    ShowReplyText_Click(null, null);
                    break;
                case "toolshowpic":
                    ShowReplyPic_Click(null, null);
                    break;
                case "toolsendtoall":
                    SendSubjReply_Click(null, null);
                    break;
                case "toolenlarge":
                    ReplyEnlarge_Click(null, null);
                    break;
                case "toolnarrow":
                    ReplyNarrow_Click(null, null);
                    break;
                case "toolrotate":
                    RotateReplyPic_Click(null, null);
                    break;
            }
        }


        /// <summary>
        /// Records the drag start for a text block in the coordinates of the Grid two levels above
        /// it (TextBlock → StackPanel → Viewbox → Grid). Any exception, such as a different tree
        /// shape, is logged at DEBUG level and swallowed.
        /// </summary>
        private void Text_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                EvdeTix.Globals.ThisAddIn.log("Text Drag MouseDown", Config.LogLevel.DEBUG);
                if (e.ChangedButton == MouseButton.Left)
                {
                    TextBlock textBlock = sender as TextBlock;
                    StackPanel txtPanel = textBlock.Parent as StackPanel;
                    Viewbox txtBox = txtPanel.Parent as Viewbox;
                    Grid txtBoxParent = txtBox.Parent as Grid;
                    txtStartPoint = e.GetPosition(txtBoxParent);
                }
            }
            catch (Exception ex)
            {
                EvdeTix.Globals.ThisAddIn.log(ex.Message, Config.LogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Pans a text box. Unlike the image drag, the raw pointer delta is added to TranslateX/Y
        /// without dividing by ZoomScale, and no margin (remainSpace 0) is allowed past the edges.
        /// </summary>
        private void Text_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && txtStartPoint.HasValue)
                {
                    EvdeTix.Globals.ThisAddIn.log("Text Drag MouseMove", Config.LogLevel.DEBUG);
                    TextBlock textBlock = sender as TextBlock;
                    StackPanel txtPanel = textBlock.Parent as StackPanel;
                    Viewbox txtBox = txtPanel.Parent as Viewbox;
                    Grid txtBoxParent = txtBox.Parent as Grid;
                    double minXOffset, maxXOffset, minYOffset, maxYOffset;
                    double remainSpace = 0;
                    txtCurPoint = e.GetPosition(txtBoxParent);
                    ptVM = txtBoxParent.Tag as PicTextVM;

                    // The layout is based on a 1366×768 reference, so these ratios convert the
                    // text block's natural size into current screen units.
                    double heightAdjust = CVM.HeightScale / 768;
                    double widthAdjust = CVM.WidthScale / 1366;
                    // The effective size is the smaller of the scaled text block and the Viewbox.
                    // Example: widthAdjust ≈ 1.4055 (1920/1366) and a 300-wide text block give
                    // 421.6, unless the Viewbox is narrower.
                    double txtActualWidth = textBlock.ActualWidth < txtBox.ActualWidth / widthAdjust ? textBlock.ActualWidth * widthAdjust : txtBox.ActualWidth;
                    double txtActualHeight = textBlock.ActualHeight < txtBox.ActualHeight / heightAdjust ? textBlock.ActualHeight * heightAdjust : txtBox.ActualHeight;

                    // The proposed offsets, meaning the current translation plus this move's
                    // delta, are what get compared with the bounds.
                    double hGap = ptVM.TranslateX + (txtCurPoint.Value.X - txtStartPoint.Value.X);
                    double vGap = ptVM.TranslateY + (txtCurPoint.Value.Y - txtStartPoint.Value.Y);
                    double yDelta = txtBoxParent.ActualHeight;

                    double addv = 0,subv = 0, addh = 0, subh = 0;
                    
                    // A negative bottom margin extends the vertical extent by both margins and
                    // shifts the lower bound by their difference times ZoomScale. Otherwise the
                    // margin difference, subv, shrinks the extent and lowers both bounds.
                    if (txtBox.Margin.Bottom < 0)
                    {
                        yDelta = Math.Abs(txtBox.Margin.Bottom) + Math.Abs(txtBox.Margin.Top) + txtBoxParent.ActualHeight;
                        addv = Math.Abs(txtBox.Margin.Bottom) - Math.Abs(txtBox.Margin.Top);
                    }
                    else
                        subv = Math.Abs(txtBox.Margin.Bottom - txtBox.Margin.Top);
                    // When the zoomed Viewbox is wider than its parent, the margin difference
                    // widens the upper X bound. Otherwise it narrows the extent used for both X
                    // bounds.
                    if (txtBox.ActualWidth * ptVM.ZoomScale > txtBoxParent.ActualWidth)
                        addh = Math.Abs(txtBox.Margin.Right - txtBox.Margin.Left);
                    else
                        subh = Math.Abs(txtBox.Margin.Right - txtBox.Margin.Left);

                    minXOffset =  - Math.Abs(-(txtBoxParent.ActualWidth-subh) / 2 + txtActualWidth / 2 * ptVM.ZoomScale + remainSpace);
                    maxXOffset = Math.Abs((txtBoxParent.ActualWidth + subh) / 2 - txtActualWidth / 2 * ptVM.ZoomScale - remainSpace) + addh;
                    minYOffset =  -Math.Abs(-(yDelta - subv) / 2 + txtActualHeight / 2 * ptVM.ZoomScale + remainSpace) - addv*ptVM.ZoomScale- subv;
                    maxYOffset = Math.Abs((yDelta + subv) / 2 - txtActualHeight / 2 * ptVM.ZoomScale - remainSpace) - subv;

                    // As with images, an out-of-range axis is skipped rather than clamped.
                    if (hGap >= minXOffset && hGap <= maxXOffset) ptVM.TranslateX += txtCurPoint.Value.X - txtStartPoint.Value.X;
                    if (vGap >= minYOffset && vGap <= maxYOffset) ptVM.TranslateY += txtCurPoint.Value.Y - txtStartPoint.Value.Y;

                    txtStartPoint = txtCurPoint;
                }
            }
            catch (Exception ex)
            {
                EvdeTix.Globals.ThisAddIn.log(ex.Message, Config.LogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Ends the text drag. Later moves are ignored until Text_MouseDown records a new start
        /// point.
        /// </summary>
        private void Text_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                txtStartPoint = null;
            }
        }

        #endregion

        #region 随机点名

        /// <summary>
        /// Shrinks the roll-call view to half size and sets its translation to WidthScale/2 and
        /// HeightScale/2 in unscaled units. Example: WidthScale 1366 gives TranslateX 683, which is
        /// 341.5 once multiplied by ZoomScale 0.5.
        /// </summary>
        private void SetRollCallZoom()
        {
            RCTVM.ZoomScale = 0.5;
            RCTVM.TranslateX = CVM.WidthScale / RCTVM.ZoomScale / 4;
            RCTVM.TranslateY = CVM.HeightScale / RCTVM.ZoomScale / 4;
        }
        #endregion

        #region 投票
        /// <summary>
        /// Shrinks the column chart to half size and pushes it toward the lower right using its set
        /// Width/Height and the screen scale. ScaleColumnChart_Click does the same with measured
        /// ActualWidth/ActualHeight and the grid's size.
        /// </summary>
        private void SetColumnChartZoom()
        {
            ColVM.ZoomScale = 0.5;

            double remainSpace = 0;
            double heightAdjust = CVM.HeightScale / 768;
            double widthAdjust = CVM.WidthScale / 1366;
            // The chart size is the smaller of the chart scaled to the screen and its Viewbox.
            double preWidth = colChart.Width < colVB.Width / widthAdjust ? colChart.Width * widthAdjust : colVB.Width;
            double preHeight = colChart.Height < colVB.Height / heightAdjust ? colChart.Height * heightAdjust : colVB.Height;

            // The X offset is half the available width minus half the scaled chart. The Y offset
            // uses 0.475 of the height, matching the drag bound, and then lifts 100 pixels.
            // Example: 1366×768, a chart of 800×600, zoom 0.5 gives 483 and 114.8.
            double maxXOffset = Math.Abs( CVM.WidthScale/ 2- preWidth / 2 * ColVM.ZoomScale - remainSpace);
            double maxYOffset = Math.Abs(CVM.HeightScale * 0.475  - preHeight / 2 * ColVM.ZoomScale - remainSpace) - 100;

            // Dividing by ZoomScale stores the offsets in unscaled units. The example gives
            // TranslateX 966 and TranslateY 229.6.
            ColVM.TranslateX = maxXOffset / ColVM.ZoomScale;
            ColVM.TranslateY = maxYOffset / ColVM.ZoomScale;

            // Zoomed gates the chart drag handlers, so the chart can only be moved after this or
            // ScaleColumnChart_Click.
            ColVM.Zoomed = true;

            colChart.BtnPanelVisible = true;
            colChart.Cursor = Cursors.Hand;
            colChart.DotTip = RainData.Properties.Resources.colbartip;
            colChart.TipVisible = CVM.NoticeBarVisible;
        }

        /// <summary>
        /// Same placement as SetColumnChartZoom, but measured from rendered sizes, so it needs the
        /// chart and columnChartGrid already laid out.
        /// </summary>
        private void ScaleColumnChart_Click(object sender, RoutedEventArgs e)
        {

            ColVM.ZoomScale = 0.5;

            double remainSpace = 0;
            double heightAdjust = CVM.HeightScale / 768;
            double widthAdjust = CVM.WidthScale / 1366;
            double preWidth = colChart.ActualWidth < colVB.ActualWidth / widthAdjust ? colChart.ActualWidth * widthAdjust : colVB.ActualWidth;
            double preHeight = colChart.ActualHeight < colVB.ActualHeight / heightAdjust ? colChart.ActualHeight * heightAdjust : colVB.ActualHeight;

            double maxXOffset = Math.Abs(columnChartGrid.ActualWidth / 2 - preWidth / 2 * ColVM.ZoomScale - remainSpace);
            double maxYOffset = Math.Abs(columnChartGrid.ActualHeight * 0.475  - preHeight / 2 * ColVM.ZoomScale - remainSpace) - 100;
            
            ColVM.TranslateX = maxXOffset / ColVM.ZoomScale;
            ColVM.TranslateY = maxYOffset / ColVM.ZoomScale;
            ColVM.Zoomed = true;

            colChart.BtnPanelVisible = true;
            colChart.Cursor = Cursors.Hand;
            colChart.DotTip = RainData.Properties.Resources.colbartip;
            colChart.TipVisible = CVM.NoticeBarVisible;
        }

        private void ScaleEnlarge_Click(object sender, ColumnControlRoutedEventArgs e)
        {
            ClearColumnScaleStatus();
        }


        /// <summary>
        /// Restores the chart to full size at the origin and clears Zoomed, which makes the drag
        /// handlers ignore input. It also hides the button panel and tip.
        /// </summary>
        private void ClearColumnScaleStatus()
        {

            ColVM.ZoomScale = 1;

            ColVM.TranslateX = 0;
            ColVM.TranslateY = 0;
            ColVM.Zoomed = false;

            colChart.BtnPanelVisible = false;
            colChart.Cursor = Cursors.Arrow;
            colChart.TipVisible = false;
            EvdeTix.Globals.ThisAddIn.NTWinActivate(false);
        }

        private void CloseWindow_Click(object sender, ColumnControlRoutedEventArgs e)
        {
            HideColumnChart(true,true);
        }

        /// <summary>
        /// Starts a chart drag only while the chart is zoomed. The point is taken in the Grid that
        /// holds the chart's Viewbox.
        /// </summary>
        private void ColumnChart_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && ColVM.Zoomed)
            {
                
                ColumnControl colum = sender as ColumnControl;
                Viewbox preVB = colum.Parent as Viewbox;
                Grid parent = preVB.Parent as Grid;

                colStartPoint = e.GetPosition(parent);
            }
        }

        /// <summary>
        /// Follows the image-drag pattern: the delta divided by ZoomScale is added to the
        /// translation, and the scaled proposed offset is checked.
        /// </summary>
        private void ColumnChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && colStartPoint.HasValue && ColVM.Zoomed)
            {
                ColumnControl colum = sender as ColumnControl;
                Viewbox preVB = colum.Parent as Viewbox;
                Grid parent = preVB.Parent as Grid;
                double minXOffset, maxXOffset, minYOffset, maxYOffset;
                double remainSpace = 0;
                colCurPoint = e.GetPosition(parent);

                double heightAdjust = CVM.HeightScale / 768;
                double widthAdjust = CVM.WidthScale / 1366;
                double preWidth = colum.ActualWidth < preVB.ActualWidth / widthAdjust ? colum.ActualWidth * widthAdjust : preVB.ActualWidth;
                double preHeight = colum.ActualHeight < preVB.ActualHeight / heightAdjust ? colum.ActualHeight * heightAdjust : preVB.ActualHeight;

                double hGap =( colCurPoint.Value.X - colStartPoint.Value.X)/ColVM.ZoomScale;
                double vGap = (colCurPoint.Value.Y - colStartPoint.Value.Y)/ColVM.ZoomScale;
                double hGap2 = ColVM.TranslateX * ColVM.ZoomScale + (colCurPoint.Value.X - colStartPoint.Value.X);
                double vGap2 = ColVM.TranslateY * ColVM.ZoomScale + (colCurPoint.Value.Y - colStartPoint.Value.Y);
                // Horizontal bounds are symmetric around the center. Vertical bounds are not:
                // 0.525 of the height above and 0.475 below, which keeps the chart slightly off
                // center.
                minXOffset = -Math.Abs(-parent.ActualWidth  / 2 + preWidth / 2 * ColVM.ZoomScale - remainSpace);
                maxXOffset = Math.Abs(parent.ActualWidth  / 2 - preWidth / 2 * ColVM.ZoomScale - remainSpace);
                minYOffset = -Math.Abs(- parent.ActualHeight *0.525  + preHeight / 2 * ColVM.ZoomScale  - remainSpace);
                maxYOffset = Math.Abs(parent.ActualHeight *0.475 - preHeight / 2 * ColVM.ZoomScale - remainSpace);

                if (hGap2 >= minXOffset && hGap2 <= maxXOffset)
                    ColVM.TranslateX += hGap;
                if (vGap2 >= minYOffset && vGap2 <= maxYOffset)
                    ColVM.TranslateY += vGap;
                colStartPoint = colCurPoint;
            }
        }

        /// <summary>
        /// Drops the chart's drag start point, but only while the chart is zoomed.
        /// </summary>
        private void ColumnChart_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left&& ColVM.Zoomed)
            {
                colStartPoint = null;
            }
        }
        #endregion




        /// <summary>
        /// Builds the toolbox once: it subscribes to the screen-capture events, creates the buttons
        /// at a fixed 62×72 size, and binds six of them to boxList. MuteBtn is created and wired
        /// but only enters the list through SwitchLiveStatus. Calling this twice would subscribe
        /// every handler twice.
        /// </summary>
        public void InitMagicBox()
        {
            screenCaputre.ScreenCaputred += OnScreenCaputred;
            screenCaputre.ScreenCaputreCancelled += OnScreenCaputreCancelled;

            double bHieght = 72;
            double bWidth = 62;
            double fSize = 12;
            double iSize= 38;
            Brush fColor = new SolidColorBrush(Colors.White);
            LiveBtn = new ImageVButton() { Text = RainData.Properties.Resources.startonlive, Image = RainData.Properties.Resources.bonlive.BitmapToImageSource(),
                Height = bHieght,Width=bWidth,FontSize=fSize,FontColor=fColor,ImageHeight= iSize};
            DanmuBtn = new ImageVButton() { Text = RainData.Properties.Resources.ondanmu, Image = RainData.Properties.Resources.ondmu.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };
            ScreenSBtn = new ImageVButton() { Text = RainData.Properties.Resources.screensnap, Image = RainData.Properties.Resources.screenshot.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };
            QRCodeBtn = new ImageVButton() { Text = RainData.Properties.Resources.qrcode, Image = RainData.Properties.Resources.qr_code.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };
            WhiteBoardBtn = new ImageVButton() { Text = RainData.Properties.Resources.whiteboards, Image = RainData.Properties.Resources.whiteboard.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };
            MuteBtn = new ImageVButton() { Text = RainData.Properties.Resources.onmute, Image = RainData.Properties.Resources.mute.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };
            RandomCallBtn = new ImageVButton() { Text = RainData.Properties.Resources.rollcall, Image = RainData.Properties.Resources.r_rollcall.BitmapToImageSource(),
                Height = bHieght, Width = bWidth, FontSize = fSize, FontColor = fColor, ImageHeight = iSize };

            // The order added here is the order the buttons appear in boxList.
            btList = new ObservableCollection<ImageVButton>();
            btList.Add(LiveBtn);
            btList.Add(DanmuBtn);
            btList.Add(ScreenSBtn);
            btList.Add(QRCodeBtn);
            btList.Add(WhiteBoardBtn);
            btList.Add(RandomCallBtn);

            LiveBtn.Click += new RoutedEventHandler(LiveBtn_Click);
            MuteBtn.Click +=new RoutedEventHandler(LiveMuteBtn_Click);
            DanmuBtn.Click += new RoutedEventHandler(DanmuBtn_Click);
            ScreenSBtn.Click +=new RoutedEventHandler(ScreenSBtn_Click);
            QRCodeBtn.Click += new RoutedEventHandler(QRCodeBtn_Click);
            WhiteBoardBtn.Click +=new RoutedEventHandler(WhiteBoardBtn_Click);
            RandomCallBtn.Click +=new RoutedEventHandler(RandomCallBtn_Click);

            boxList.ItemsSource = btList;

            // Passing true for handledEventsToo lets the drag handlers run even when a child
            // control has already marked the mouse event handled.
            appBtn.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(MagicBox_MouseLeftButtonDown), true);
            appBtn.AddHandler(MouseMoveEvent, new MouseEventHandler(MagicBox_MouseMove), true);
            appBtn.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(MagicBox_MouseLeftButtonUp), true);
        }

        /// <summary>
        /// Closes the toolbox and hands the current participant count to the roll-call screen.
        /// </summary>
        private void RandomCallBtn_Click(object sender, RoutedEventArgs e)
        {
            SWndActive = false;
            MCBVM.BoxOpen = false;
            ShowRollCallReady(EvdeTix.Globals.ThisAddIn.Participations.Count);
        }

        /// <summary>
        /// Shows a tip at the top (1), center (2) or bottom (3, the default). Any other value
        /// clears all three flags but still shows the grid. Dispatcher.Invoke lets the upload
        /// thread call this and blocks that thread until the UI update finishes.
        /// </summary>
        private void ShowToast(string text, int location = 3)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                TaVM.TipText = text;
                TaVM.TopTip = false;
                TaVM.CenterTip = false;
                TaVM.BottomTip = false;
                switch (location)
                {
                    case 1:
                        TaVM.TopTip = true;
                        break;
                    case 2:
                        TaVM.CenterTip = true;
                        break;
                    case 3:
                        TaVM.BottomTip = true;
                        break;
                }
                sendToastGrid.Visibility = Visibility.Visible;
                toastTimer.Start();
            }));
        }
        

        /// <summary>
        /// Undoes ScreenSBtn_Click: it shows mCanvas again, refocuses, and returns activity to the
        /// slide show.
        /// </summary>
        private void OnScreenCaputreCancelled(object sender, EventArgs e)
        {
            MCBVM.BoxOpen = false;

            mCanvas.Visibility = System.Windows.Visibility.Visible;
            this.Focus();
            SWndActive = true;

            ActiveSlideShowWnd();
        }

        /// <summary>
        /// Saves the captured bitmap as a JPEG with a GUID name in the temporary directory on the
        /// UI thread, then restores the UI before starting the upload. The upload and share run on
        /// a separate thread so the UI is not blocked.
        /// </summary>
        private void OnScreenCaputred(object sender, ScreenCaputredEventArgs e)
        {

            // Keeps the capture's pixel size for use elsewhere in the class.
            lastSize = new Size(e.Bmp.Width,e.Bmp.Height);

            MCBVM.BoxOpen = false;
            mCanvas.Visibility = System.Windows.Visibility.Visible;
            System.Drawing.Bitmap bp = e.Bmp;
            string filePath = EvdeTix.Utils.GetTemporaryDirectory();
            string fileName = Guid.NewGuid().ToString() + ".jpg";
            string fullname = System.IO.Path.Combine(filePath, fileName);
            bp.Save(fullname, System.Drawing.Imaging.ImageFormat.Jpeg);


            Thread uploadThread = new Thread(() =>
            {
                string downloadUrl = EvdeTix.Utils.UploadImage(fullname);
                // An empty or null URL means the upload failed. Nothing is shared and no toast
                // appears.
                if (!string.IsNullOrEmpty(downloadUrl))
                {
                    SendScreenShot(downloadUrl);
                }
            });

            SWndActive = true;

            ActiveSlideShowWnd();

            uploadThread.Start();

        }

        /// <summary>
        /// Runs on the upload thread and shares the uploaded image URL with the active lesson,
        /// using the active user's identity and token. Only a successful response shows the
        /// centered toast, and failures pass silently.
        /// </summary>
        private void SendScreenShot(string url)
        {
            EvdeTix.RainUser _user = EvdeTix.Globals.ThisAddIn.ActiveUser;
            var ret = EvdeTix.Utils.PostJSON("/api/lesson/file_sharing/share_screenshot", new 
            {
                identity = _user.UserID,
                token = _user.Auth,
                client = "1.3",
                language = ResourcesManager.CurrentUsedCultureName,
                lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID,
                url = url
            }, 100000, 0, 0);

            if (ret.OK)
            {
                ShowToast(RainData.Properties.Resources.sendsuccess, 2);
            }
        }

        #region 互动办公室
        /// <summary>
        /// Toggles the whiteboard. The branch reads whiteBoardOpen after SwitchBoardStatus runs, so
        /// it follows the state that call leaves. On open, a slide without a page in bitmapDict
        /// gets a new blank page, keyed by the number in curPage.Tag.
        /// </summary>
        internal void WhiteBoardBtn_Click(object sender, RoutedEventArgs e)
        {
            MCBVM.BoxOpen = false;

            SwitchBoardStatus(!whiteBoardOpen);
            if (whiteBoardOpen)
            {
                boardGrid.Visibility = Visibility.Visible;
                // An empty bitmapDict means no board page has been created yet, so the pen button
                // gets its image here.
                if (bitmapDict.Count == 0)
                {
                    penBtn.Background = new ImageBrush(RainData.Properties.Resources.pen_m.BitmapToImageSource());
                }
                int currentSlide = Convert.ToInt32(curPage.Tag);
                if (!bitmapDict.ContainsKey(currentSlide))
                {
                    NewWhitePage();
                }
            }
            else
            {
                boardGrid.Visibility = Visibility.Collapsed;
                ActiveSlideShowWnd();
            }
            // Runs on both open and close: it creates a PotServer when none exists or the current
            // one has stopped, and otherwise reinitializes the running engine.
            if (PotHelper.IsPotSupported)
            {
                if (_potServer == null || !_potServer.ServerWorking)
                {
                    _potServer = new PotServer(this);
                }
                else
                {
                    _potServer.InitPotEngine();
                }
            }
        }

        /// <summary>
        /// Disposes and clears the pot server. Exceptions are swallowed, and if Dispose throws,
        /// _potServer keeps its old reference.
        /// </summary>
        internal void ClosePotServer()
        {
            if (_potServer != null)
            {
                try
                {
                    _potServer.Dispose();
                    _potServer = null;
                }
                catch { }
            }
        }


        /// <summary>
        /// The QR code panel is told whether a presentation is active.
        /// </summary>
        private void QRCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            MCBVM.BoxOpen = false;
            SetQRCodePanel(EvdeTix.Globals.ThisAddIn.ActivePres != null);
        }

        /// <summary>
        /// Hides mCanvas unless the whiteboard is showing, so the board stays in the capture. The
        /// capture is not started directly; delayMaskTimer is started, and the captured or
        /// cancelled handlers restore mCanvas and SWndActive.
        /// </summary>
        private void ScreenSBtn_Click(object sender, RoutedEventArgs e)
        {
            SWndActive = false;
            MCBVM.BoxOpen = false;
            if (boardGrid.Visibility != Visibility.Visible)
            {
                mCanvas.Visibility = Visibility.Collapsed;
            }
            delayMaskTimer.Start();
        }

        /// <summary>
        /// Flips danmu from the lesson's current DanmuOn flag, then mirrors the new state in the UI
        /// through DanmuSwitch. An active lesson is required.
        /// </summary>
        private void DanmuBtn_Click(object sender, RoutedEventArgs e)
        {
            MCBVM.BoxOpen = false;
            if (EvdeTix.Globals.ThisAddIn.ActiveLesson.DanmuOn)
            {
                EvdeTix.Globals.ThisAddIn.TurnOnDanmu(false, true);
                DanmuSwitch(false);
            }
            else
            {
                EvdeTix.Globals.ThisAddIn.TurnOnDanmu(true, true);
                DanmuSwitch(true);
            }
        }

        /// <summary>
        /// Updates the live indicator and the live button, and adds or removes the mute button at
        /// the front of the toolbox. Each true call inserts another copy of MuteBtn and each false
        /// call removes one, so the list only stays consistent when the calls alternate.
        /// </summary>
        private void SwitchLiveStatus(bool liveOn)
        {
            liveON = liveOn;
            if (liveON)
            {
                MCBVM.IconImage = RainData.Properties.Resources.onlive.BitmapToImageSource();
                MCBVM.Content = RainData.Properties.Resources.on_live;
                MCBVM.ShowContent = true;
                LiveBtn.Text = RainData.Properties.Resources.turnofflive;
                LiveBtn.Image = RainData.Properties.Resources.offlive.BitmapToImageSource();
                btList.Insert(0, MuteBtn);
            }
            else
            {
                MCBVM.ShowContent = false;
                LiveBtn.Text = RainData.Properties.Resources.startonlive;
                LiveBtn.Image = RainData.Properties.Resources.bonlive.BitmapToImageSource();
                btList.Remove(MuteBtn);
            }
        }
        #endregion
    }
}
