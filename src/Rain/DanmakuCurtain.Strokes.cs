/*
 * Handles the whiteboard ink for this control. Stroke data from the pen engine (PotServer) comes
 * in three shapes, plus StrokeS records. The device coordinates are mapped onto the canvas with
 * one uniform scale and centring offsets, and the stroke is added to curPage on the add-in's
 * dispatcher. The TDP and plain DrawData overloads also send the stroke back out through
 * SendPotStroke and SendStroke. The toolbar handlers share dattribute (colour and width) and pick
 * a cursor from cursorDict. Page navigation walks bitmapDict by the page ID kept in curPage.Tag.
 * Saving renders the page to a JPEG, uploads it on a worker thread and posts the returned URL.
 */
namespace Rain {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using Newtonsoft.Json;
    using Rain;
    using Rain.Data;
    using EvdeTix;
    using EvdeTix.Pot;
    using RainData.Properties;
    using Image = System.Windows.Controls.Image;
    using Path = System.IO.Path;
    using Rectangle = System.Windows.Shapes.Rectangle;

    public partial class DanmakuCurtain : UserControl, IWin {
        /// <summary>
        /// 发送画板线条
        /// </summary>
        /// <param name="s_type"></param>
        /// <param name="sp"></param>
        /// <param name="dt"></param>
        /// <param name="duration"></param>
        public void SendStroke(string s_type, List<StrokePoint> sp, long dt, long duration) {
            // 画布页码
            var pageID = Convert.ToInt32(this.curPage.Tag);
            // 获取线条颜色
            var c = this.dattribute.Color;
            // The colour is written as "#RRGGBB" with two upper-case hex digits per channel and
            // the alpha dropped, e.g. R=255, G=0, B=16 gives "#FF0010".
            var color = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

            // The same object goes out twice: nested as touch_data in the HTTP body, and on its
            // own through RainMessager. Both paths therefore carry identical fields.
            var touchdata = new {
                type = "touchdata",
                lesson_id = Globals.ThisAddIn.ActiveLesson.ID,
                action = s_type,
                page_id = pageID,
                data_points = sp,
                color = color,
                dt = dt,
                duration = duration,
            };
            // 发送网络
            var u = Globals.ThisAddIn.ActiveUser;
            // The return value is not used, so a failed post does not stop the RainMessager send
            // below.
            EvdeTix.Utils.PostJSON("/api/lesson/file_sharing/update_share_board_track",
                new {
                    user_id = u.UserID,
                    auth = u.Auth,
                    api = "1.3",
                    lang = ResourcesManager.CurrentUsedCultureName,
                    lesson_id = Globals.ThisAddIn.ActiveLesson.ID,
                    page_id = pageID,
                    touch_data = touchdata
                });
            // 发送发送网络
            Globals.ThisAddIn.RainMessager.Send(touchdata);
        }

        /// <summary>
        /// A stroke of the pen engine (PotServer), drawn on the page, is sent as the page's own
        /// strokes are: its points in page coordinates, stamped now, as the engine sends no times.
        /// </summary>
        private void SendPotStroke(Stroke stroke) {
            // Width and height come from the stroke's DrawingAttributes and are repeated on every
            // point, in page coordinates.
            var sp = new List<StrokePoint>();
            foreach (var p in stroke.StylusPoints) {
                // Every point is stamped with the UTC ticks read inside this loop, so all points
                // of one stroke get nearly the same time.
                sp.Add(new StrokePoint(p.X, p.Y, stroke.DrawingAttributes.Width, stroke.DrawingAttributes.Height, p.PressureFactor, DateTime.UtcNow.Ticks));
            }
            // dt is milliseconds since the Unix epoch, measured from the DateTime.Now reading.
            var dt = (long) (DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // Erase and write are told apart only by colour: a stroke drawn in eraseColor is sent
            // as "erase". Duration is always 0 here.
            this.SendStroke(stroke.DrawingAttributes.Color == this.eraseColor ? "erase" : "write", sp, dt, 0);
        }

        /// <summary>
        /// 根据tdp数据结构显示线条
        /// </summary>
        /// <param name="tdp"></param>
        public void DrawStrokes(PotServer.TDP tdp) {
            // 缩放
            var scale = 1.0;
            // Picks the axis that limits the fit, so the whole device area fits the canvas and
            // keeps its aspect ratio. Example: a 1000x500 device on an 800x600 canvas gives ratio
            // 2 > 1.33, so scale = 800/1000 = 0.8. The drawn size is then 800x400, with offsetX =
            // 0 and offsetY = (600-400)/2 = 100, centring it vertically.
            var offsetX = 0.0;
            var offsetY = 0.0;
            if (tdp.dev_width/(double) tdp.dev_height > this.CVM.WidthScale/this.CVM.HeightScale) {
                scale = this.CVM.WidthScale/tdp.dev_width;
            } else {
                scale = this.CVM.HeightScale/tdp.dev_height;
            }
            offsetX = (this.CVM.WidthScale - tdp.dev_width*scale)/2;
            offsetY = (this.CVM.HeightScale - tdp.dev_height*scale)/2;
            // 批量创建并加载笔迹
            foreach (var t in tdp.frames) {
                // Each frame in tdp.frames becomes its own stroke, with a fresh point collection
                // and fresh attributes.
                var collection = new StylusPointCollection();
                var attribute = new DrawingAttributes();
                attribute.Width = 1;
                attribute.Height = 1;
                attribute.Color = this.dattribute.Color;
                // The pen size is applied only when the last point carries a positive width, but
                // the width and height are read from the first point. Otherwise the stroke stays
                // 1x1.
                if (t.Length != 0) {
                    // 检查笔迹数据包的最后一个点是否包含笔尖属性
                    if (t[t.Length - 1].pt.w > 0) {
                        // 获取笔尖的粗细和形状，来自第一个点，其他点都一样
                        attribute.Width = t[0].pt.w*scale;
                        attribute.Height = t[0].pt.h*scale;
                    }
                }
                // The colour is overwritten point by point, so the last point whose t is 0 or 1
                // decides it. Example: t values 0,0,1 draw the whole stroke in eraseColor. Other t
                // values leave the colour as it was.
                for (var i = 0; i < t.Length; i++) {
                    collection.Add(new StylusPoint(t[i].pt.x*scale + offsetX, t[i].pt.y*scale + offsetY));
                    if (t[i].t == 0) {
                        attribute.Color = this.dattribute.Color;
                    } else if (t[i].t == 1) {
                        attribute.Color = this.eraseColor;
                    }
                }
                // 大于一个点就显示，否则没图形
                if (collection.Count > 0) {
                    // Invoke runs the lambda on the dispatcher's thread and waits for it, because
                    // WPF ink objects belong to that thread. Any exception from building, adding
                    // or sending the stroke is swallowed.
                    Globals.ThisAddIn.Dispatcher.Invoke(new Action(() => {
                        try {
                            var stroke = new Stroke(collection, attribute);
                            this.curPage.Strokes.Add(stroke);
                            // Strokes from the pen engine are echoed to the server and the message
                            // channel after being drawn locally.
                            this.SendPotStroke(stroke);
                        } catch {
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// 根据TouchData数据结构显示线条
        /// </summary>
        /// <param name="data"></param>
        public void DrawStrokes(PotServer.DrawData data) {
            // 缩放
            var scale = 1.0;
            var offsetX = 0.0;
            var offsetY = 0.0;
            // Same fit as the TDP overload: uniform scale on the limiting axis, with the remaining
            // space split evenly as offsets.
            if (data.dev_width/(double) data.dev_height > this.CVM.WidthScale/this.CVM.HeightScale) {
                scale = this.CVM.WidthScale/data.dev_width;
            } else {
                scale = this.CVM.HeightScale/data.dev_height;
            }
            offsetX = (this.CVM.WidthScale - data.dev_width*scale)/2;
            offsetY = (this.CVM.HeightScale - data.dev_height*scale)/2;
            // 批量创建并加载笔迹
            var collection = new StylusPointCollection();
            // Unlike the TDP overload, the whole DrawData becomes one stroke, and FitToCurve
            // smooths it.
            var attribute = new DrawingAttributes();
            attribute.Width = 1;
            attribute.Height = 1;
            attribute.FitToCurve = true;
            attribute.Color = this.dattribute.Color;
            // The pen size here comes from the first point, and only if that point's width is
            // positive.
            if (data.data_points.Count > 0) {
                // 检查笔迹数据包的第一个点是否包含笔尖属性
                if (data.data_points[0].pt.w > 0) {
                    // 获取笔尖的粗细和形状，来自第一个点，其他点都一样
                    attribute.Width = data.data_points[0].pt.w*scale;
                    attribute.Height = data.data_points[0].pt.h*scale;
                }
            }
            for (var i = 0; i < data.data_points.Count; i++) {
                // Null entries are skipped, so they add no point and cannot change the colour.
                if (data.data_points[i] != null) {
                    collection.Add(new StylusPoint(data.data_points[i].pt.x*scale + offsetX, data.data_points[i].pt.y*scale + offsetY));
                    if (data.data_points[i].t == 0) {
                        attribute.Color = this.dattribute.Color;
                    } else if (data.data_points[i].t == 1) {
                        attribute.Color = this.eraseColor;
                    }
                }
            }
            // 大于一个点就显示，否则没图形
            if (collection.Count > 0) {
                // One stroke is added and then echoed through SendPotStroke, as in the TDP
                // overload.
                Globals.ThisAddIn.Dispatcher.Invoke(new Action(() => {
                    try {
                        var stroke = new Stroke(collection, attribute);
                        this.curPage.Strokes.Add(stroke);
                        this.SendPotStroke(stroke);
                    } catch {
                    }
                }));
            }
        }

        /// <summary>
        /// Draws an open polyline through the points, with the outline and fill in the same colour
        /// and a 2-unit line.
        /// </summary>
        public void DrawPolygon(Point[] points, Color c) {
            var line = new Polyline();
            line.Points = new PointCollection();
            for (var i = 0; i < points.Length; i++) {
                line.Points.Add(points[i]);
            }
            line.StrokeThickness = 2;
            line.Stroke = new SolidColorBrush(c);
            line.Fill = new SolidColorBrush(c);
            // The shape is added to curPage.Children, not to Strokes, so the Strokes.Count checks
            // in this file do not count it.
            this.curPage.Children.Add(line);
        }

        /// <summary>
        /// The bool is never read; it only tells this overload apart. Pen size comes from the last
        /// point here, and erase type 1 draws in eraseColor, as in the other overloads.
        /// </summary>
        public void DrawStrokes(PotServer.DrawData data, bool two) {
            // The outer try swallows any failure while scaling or reading points, such as a null
            // data_points list.
            try {
                // 缩放
                var scale = 1.0;
                var offsetX = 0.0;
                var offsetY = 0.0;
                // Same uniform fit and centring as the other overloads.
                if (data.dev_width/(double) data.dev_height > this.CVM.WidthScale/this.CVM.HeightScale) {
                    scale = this.CVM.WidthScale/data.dev_width;
                } else {
                    scale = this.CVM.HeightScale/data.dev_height;
                }
                offsetX = (this.CVM.WidthScale - data.dev_width*scale)/2;
                offsetY = (this.CVM.HeightScale - data.dev_height*scale)/2;
                // 批量创建并加载笔迹
                var collection = new StylusPointCollection();
                var attribute = new DrawingAttributes();
                attribute.Width = 1;
                attribute.Height = 1;
                attribute.FitToCurve = true;
                attribute.Color = this.dattribute.Color;
                if (data.data_points.Count > 0) {
                    // 检查笔迹数据包的最后一个点是否包含笔尖属性
                    if (data.data_points[data.data_points.Count - 1].pt.w > 0) {
                        // 获取笔尖的粗细和形状，来自最后一个点，其他点都一样
                        attribute.Width = data.data_points[data.data_points.Count - 1].pt.w*scale;
                        attribute.Height = data.data_points[data.data_points.Count - 1].pt.h*scale;
                    }
                }
                // Null points are skipped, and the last point with t 0 or 1 sets the colour.
                for (var i = 0; i < data.data_points.Count; i++) {
                    if (data.data_points[i] != null) {
                        collection.Add(new StylusPoint(data.data_points[i].pt.x*scale + offsetX, data.data_points[i].pt.y*scale + offsetY));
                        if (data.data_points[i].t == 0) {
                            attribute.Color = this.dattribute.Color;
                        } else if (data.data_points[i].t == 1) {
                            attribute.Color = this.eraseColor;
                        }
                    }
                }
                // 大于一个点就显示，否则没图形
                if (collection.Count > 0) {
                    // This overload only draws locally: it does not call SendPotStroke, so nothing
                    // is echoed back.
                    Globals.ThisAddIn.Dispatcher.Invoke(new Action(() => {
                        try {
                            // An erase stroke onto an empty page is skipped.
                            if (this.curPage.Strokes.Count == 0 && attribute.Color == this.eraseColor) {
                                return;
                            }
                            var stroke = new Stroke(collection, attribute);
                            this.curPage.Strokes.Add(stroke);
                        } catch {
                        }
                    }));
                }
            } catch {
            }
        }

        /// <summary>
        /// 根据StrokeS数据结构显示线条
        /// </summary>
        /// <param name="data"></param>
        public void DrawStrokes(StrokeS data, double dev_width, double dev_height) {
            // The device size is passed in separately here, because StrokeS points carry only x,
            // y, w and h.
            try {
                // 缩放
                var scale = 1.0;
                var offsetX = 0.0;
                var offsetY = 0.0;
                if (dev_width/(double) dev_height > this.CVM.WidthScale/this.CVM.HeightScale) {
                    scale = this.CVM.WidthScale/dev_width;
                } else {
                    scale = this.CVM.HeightScale/dev_height;
                }
                offsetX = (this.CVM.WidthScale - dev_width*scale)/2;
                offsetY = (this.CVM.HeightScale - dev_height*scale)/2;
                // 批量创建并加载笔迹
                var collection = new StylusPointCollection();
                var attribute = new DrawingAttributes();
                attribute.Width = 1;
                attribute.Height = 1;
                attribute.FitToCurve = true;
                attribute.Color = this.dattribute.Color;
                // As in the two-argument DrawData overload, the pen size comes from the last
                // point, and only if its width is positive.
                if (data.collection.Count > 0) {
                    // 检查笔迹数据包的最后一个点是否包含笔尖属性
                    if (data.collection[data.collection.Count - 1].w > 0) {
                        // 获取笔尖的粗细和形状，来自最后一个点，其他点都一样
                        attribute.Width = data.collection[data.collection.Count - 1].w*scale;
                        attribute.Height = data.collection[data.collection.Count - 1].h*scale;
                    }
                }
                for (var i = 0; i < data.collection.Count; i++) {
                    if (data.collection[i] != null) {
                        collection.Add(new StylusPoint(data.collection[i].x*scale + offsetX, data.collection[i].y*scale + offsetY));
                        // The colour follows data.action, so it is the same for every point. An
                        // action other than "write" or "erase" keeps the current pen colour.
                        if (data.action == "write") {
                            attribute.Color = this.dattribute.Color;
                        } else if (data.action == "erase") {
                            attribute.Color = this.eraseColor;
                        }
                    }
                }
                // 大于一个点就显示，否则没图形
                if (collection.Count > 0) {
                    // Drawn locally only, with no echo; any failure is swallowed both here and in
                    // the outer try.
                    Globals.ThisAddIn.Dispatcher.Invoke(new Action(() => {
                        try {
                            var stroke = new Stroke(collection, attribute);
                            this.curPage.Strokes.Add(stroke);
                        } catch {
                        }
                    }));
                }
            } catch {
            }
        }

        /// <summary>
        /// 打开画笔面板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Pen_Click(object sender, RoutedEventArgs e) {
            // The MCBVM box is closed first, so it never stays open under the pen popup.
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            this.penPopup.IsOpen = true;
            // The pressed pen image and the plain eraser image mark the pen as the active tool.
            this.penBtn.Background = new ImageBrush(RainData.Properties.Resources.pen_m.BitmapToImageSource());
            this.eraseBtn.Background = new ImageBrush(RainData.Properties.Resources.eraser.BitmapToImageSource());
            // 根据color/width属性设置画笔大小和类型
            var brush = this.rects.SelectedItem as SolidColorBrush;
            if (brush != null) {
                this.dattribute.Color = brush.Color;
            }
            // This unboxing cast throws if nothing is selected or the item is not a double.
            var width = (double) this.circles.SelectedItem;
            if (width > 0) {
                this.dattribute.Width = width;
                this.dattribute.Height = width;
                // The cursor key is "width_colourIndex", with the width cut to an int. Example:
                // width 4.0 with colour index 2 looks up "4_2". A key absent from cursorDict
                // throws.
                this.curPage.Cursor = this.cursorDict[((int) this.dattribute.Width) + "_" + this.rects.SelectedIndex];
            }
        }

        // 白板操作
        internal void NewWhitePage_Click(object sender, RoutedEventArgs e) {
            // 通过DebugConsole进行测试需要让程序绕过第一个参数的判空，让程序继续执行body里的代码以输出Toast
            this.NewWhitePage();
            // Only a call with both arguments null, as from the debug console, shows the new-board
            // toast.
            if (sender == null && e == null) {
                this.ShowToast(RainData.Properties.Resources.boardnew);
            }
        }

        internal void SendInkPage_Click(object sender, RoutedEventArgs e) {
            // A manual send always asks for the "sent" toast once the upload and post succeed.
            this.SaveAndSendPage(this.curPage, true);
        }

        /// <summary>
        /// 关闭白板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void CloseBoardGrid_Click(object sender, RoutedEventArgs e) {
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            this.boardGrid.Visibility = Visibility.Hidden; // 设置Hidden而不是Collapsed
            // The grid is hidden first, then the board status is switched off, and then the
            // slideshow window is activated.
            SwitchBoardStatus(false);
            ActiveSlideShowWnd();
        }

        /// <summary>
        /// 画笔大小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PenWidth_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // This cast throws if the selection is cleared, because the value is unboxed straight
            // to double.
            var width = (double) this.circles.SelectedItem;
            this.dattribute.Width = width;
            this.dattribute.Height = width;
            // The cursor is only updated once a page exists and a colour is selected, since the
            // cursorDict key needs both.
            if (this.curPage != null && this.rects.SelectedIndex >= 0) {
                this.curPage.Cursor = this.cursorDict[((int) this.dattribute.Width) + "_" + this.rects.SelectedIndex];
            }
            this.penPopup.IsOpen = false;
        }

        /// <summary>
        /// 上一个白板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void InkPagePrevious_Click(object sender, RoutedEventArgs e) {
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            // The current page ID lives in curPage.Tag. The loop finds its position in
            // bitmapDict's enumeration order, and an ID that is not found leaves index at 0.
            var curPageID = Convert.ToInt32(this.curPage.Tag);
            var index = 0;
            for (var i = 0; i < this.bitmapDict.Count; i++) {
                if (this.bitmapDict.ElementAt(i).Key == curPageID) {
                    index = i;
                    break;
                }
            }
            // Moving back shows the bitmap at index-1. The label is 1-based, so going from index 2
            // to index 1 shows "2/N".
            if (index > 0) {
                this.curBitmap = this.bitmapDict.ElementAt(index - 1).Value;
                this.boardImage.Source = this.curBitmap.BitmapToImageSource();
                this.curPage.Tag = this.bitmapDict.ElementAt(index - 1).Key;
                this.pageNLabel.Content = $"{index}/{this.bitmapDict.Count}";
                // Stop then Start restarts inkSyncTimer's full interval after each page change.
                this.inkSyncTimer.Stop();
                this.inkSyncTimer.Start();
                return;
            }
            if (index == 0) {
                // On the first page, or when the ID was not found, only the first-page toast is
                // shown.
                this.ShowToast(RainData.Properties.Resources.boardindexf);
            }
        }

        /// <summary>
        /// 下一个白板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void InkPageNext_Click(object sender, RoutedEventArgs e) {
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            // Same search as InkPagePrevious, so an ID that is not found counts as the first page
            // and Next moves to the second.
            var curPageID = Convert.ToInt32(this.curPage.Tag);
            var index = 0;
            for (var i = 0; i < this.bitmapDict.Count; i++) {
                if (this.bitmapDict.ElementAt(i).Key == curPageID) {
                    index = i;
                    break;
                }
            }
            // Moving forward to index+1 shows label index+2. Example: from index 0 the label reads
            // "2/N".
            if (index < this.bitmapDict.Count - 1) {
                this.curBitmap = this.bitmapDict.ElementAt(index + 1).Value;
                this.boardImage.Source = this.curBitmap.BitmapToImageSource();
                this.curPage.Tag = this.bitmapDict.ElementAt(index + 1).Key;
                this.pageNLabel.Content = $"{index + 2}/{this.bitmapDict.Count}";
                this.inkSyncTimer.Stop();
                this.inkSyncTimer.Start();
                return;
            }
            // With an empty bitmapDict, Count-1 is -1, so neither branch runs and nothing happens.
            if (index == this.bitmapDict.Count - 1) {
                this.ShowToast(RainData.Properties.Resources.boardindexl);
            }
        }

        private void PenPopup_Closed(object sender, EventArgs e) {
            // Closing the popup only restores the plain pen image; dattribute is left as the popup
            // set it.
            this.penBtn.Background = new ImageBrush(RainData.Properties.Resources.pen.BitmapToImageSource());
        }

        /// <summary>
        /// 画笔颜色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PenColor_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var brush = this.rects.SelectedItem as SolidColorBrush;
            // If the selection is not a SolidColorBrush or is empty, brush is null and this throws.
            this.dattribute.Color = brush.Color;
            if (this.curPage != null && this.rects.SelectedIndex >= 0) {
                // The cursor is keyed by the current width and the new colour index, as in
                // Pen_Click.
                this.curPage.Cursor = this.cursorDict[((int) this.dattribute.Width) + "_" + this.rects.SelectedIndex];
            }
            this.penPopup.IsOpen = false;
        }

        internal void ChangePenColor_Red() {
            // Only the list selection changes here. dattribute takes its colour from rects'
            // selected brush where that selection is read, as in PenColor_SelectionChanged and
            // Pen_Click.
            this.rects.SelectedIndex = PENCOLOR_RED;
            this.ShowToast(RainData.Properties.Resources.changered);
        }

        internal void ChangePenColor_Blue() {
            this.rects.SelectedIndex = PENCOLOR_BLUE;
            this.ShowToast(RainData.Properties.Resources.changeblue);
        }

        internal void ChangePenColor_Black() {
            this.rects.SelectedIndex = PENCOLOR_BLACK;
            this.ShowToast(RainData.Properties.Resources.changeblack);
        }

        private void BoardSwitch_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// 清除所有笔迹
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Clear_Click(object sender, RoutedEventArgs e) {
            // 收起弹窗
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            // The MCBVM box is closed before the board is cleared.
            this.ClearBoard(false);
        }

        /// <summary>
        /// 擦子大小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EraseWidth_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Eraser width shares dattribute with the pen, so it replaces the pen width until a
            // pen width is chosen again.
            var width = (double) this.ecircles.SelectedItem;
            this.dattribute.Width = width;
            this.dattribute.Height = width;
            if (this.curPage != null) {
                // Eraser cursors are keyed by width alone, e.g. width 6.0 looks up "6", with no
                // colour part.
                this.curPage.Cursor = this.cursorDict[((int) width) + ""];
            }
            this.erasePopup.IsOpen = false;
        }

        private void ErasePopup_Closed(object sender, EventArgs e) {
            this.eraseBtn.Background = new ImageBrush(RainData.Properties.Resources.eraser.BitmapToImageSource());
        }

        private void ClearBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Releasing the button puts back the normal clear image; pressing it shows the pressed
            // one below.
            this.clearBtn.Background = new ImageBrush(RainData.Properties.Resources.sclear.BitmapToImageSource());
        }

        private void ClearBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.clearBtn.Background = new ImageBrush(RainData.Properties.Resources.sclear_m.BitmapToImageSource());
        }

        private void ScaleRollCall_Click(object sender, RoutedEventArgs e) {
            this.SetRollCallZoom();
        }

        private void Erase_Click(object sender, RoutedEventArgs e) {
            if (MCBVM.BoxOpen) {
                MCBVM.BoxOpen = false;
            }
            this.erasePopup.IsOpen = true;
            this.eraseBtn.Background = new ImageBrush(RainData.Properties.Resources.eraser_m.BitmapToImageSource());
            this.penBtn.Background = new ImageBrush(RainData.Properties.Resources.pen.BitmapToImageSource());
            // Erasing is drawing in eraseColor. DrawStrokes and SendPotStroke compare against this
            // same colour to recognise erase strokes.
            this.dattribute.Color = this.eraseColor;
            // A width of zero or less leaves the size and cursor unchanged; a missing selection
            // throws in the cast.
            var width = (double) this.ecircles.SelectedItem;
            if (width > 0) {
                this.dattribute.Width = width;
                this.dattribute.Height = width;
                this.curPage.Cursor = this.cursorDict[((int) width) + ""];
            }
        }

        /// <summary>
        /// 保存当前白板页面为jpg并发送到服务器
        /// </summary>
        private void SaveAndSendPage(InkCanvas inkCanvas, bool showToast) {
            // A page with no strokes is neither saved nor sent.
            if (inkCanvas.Strokes.Count > 0) {
                var dpath = EvdeTix.Utils.GetTemporaryDirectory();
                var fname = Guid.NewGuid() + ".jpg";
                var fpath = Path.Combine(dpath, fname);
                // The canvas is rendered at 96 DPI at its current on-screen size, with fractional
                // sizes truncated to whole pixels.
                var bmp = new RenderTargetBitmap((int) inkCanvas.ActualWidth, (int) inkCanvas.ActualHeight, 96d, 96d, PixelFormats.Default);
                bmp.Render(inkCanvas);
                var jpgEncoder = new JpegBitmapEncoder();
                jpgEncoder.Frames.Add(BitmapFrame.Create(bmp));
                // The file is closed before the upload thread starts, so the upload reads a
                // complete JPEG.
                using (var imageFile = File.Open(fpath, FileMode.Create)) {
                    jpgEncoder.Save(imageFile);
                }
                // The upload and the share post run off the UI thread, so the window stays
                // responsive while they block.
                var uploadThread = new Thread(() => {
                    var url = EvdeTix.Utils.UploadImage(fpath);
                    // A null or empty URL means the upload gave nothing usable, and no share post
                    // is made.
                    if (!string.IsNullOrEmpty(url)) {
                        this.SendInkBoard(url, showToast);
                    }
                });
                uploadThread.Start();
            }
        }

        /// <summary>
        /// 向服务器发送白板的链接
        /// </summary>
        /// <param name="url"></param>
        /// <param name="showToast"></param>
        private void SendInkBoard(string url, bool showToast) {
            var u = Globals.ThisAddIn.ActiveUser;
            // The board is shared by posting the uploaded image URL along with the user, lesson
            // and language.
            var getObj = EvdeTix.Utils.PostJSON("/api/lesson/file_sharing/share_board",
                new {
                    user_id = u.UserID,
                    auth = u.Auth,
                    api = "1.3",
                    lang = ResourcesManager.CurrentUsedCultureName,
                    lesson_id = Globals.ThisAddIn.ActiveLesson.ID,
                    image_url = url
                });
            // The toast needs both a successful post and showToast set by the caller.
            if (getObj.OK && showToast) {
                this.ShowToast(RainData.Properties.Resources.boardsent);
            }
        }
    }
}
