/*
 * Draws answer statistics as a bar chart, either with vertical columns (horizontal layout) or with
 * horizontal bars stacked in rows (IsVerticle), plus an optional separate answer column. ShowData
 * runs on the UI thread and chooses a layout. The layout method sizes columns, labels and fonts
 * from the item count, picks a grid step with calcInterval from the largest value, and writes
 * HeightScale onto each item before binding the lists. Several property setters also change
 * element visibility or the control's width. Those side effects run only when the property is
 * assigned through its CLR setter in code, not when WPF sets the dependency property directly. The
 * button panel raises bubbling ScaleEnlarge and CloseWin events for a parent to handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Rain
{
    /// <summary>
    /// Carries no data beyond the routed event and its source; both custom events raise this type.
    /// </summary>
    internal class ColumnControlRoutedEventArgs : RoutedEventArgs
    {
        public ColumnControlRoutedEventArgs(RoutedEvent routedEvent, Object source)
            : base(routedEvent, source)
        {
        }
    }

    /// <summary>
    /// ColumnControl.xaml 的交互逻辑
    /// </summary>
    public partial class ColumnControl : UserControl
    {
        private Dictionary<Path, ColumnData> pathDictionary = new Dictionary<Path, ColumnData>();
        /// <summary>
        /// Holds the same ColumnData objects the caller passed to ShowData, so HeightScale and
        /// highlight changes made here are visible to the caller too.
        /// </summary>
        private ObservableCollection<ColumnData> data = new ObservableCollection<ColumnData>();

        /// <summary>
        /// The value axis is divided into this many grid steps; calcInterval picks the size of one
        /// step.
        /// </summary>
        public const Int32 GRID_NUM = 10;
        private const double dMaxNum = 6;
        private const double dInterval = 1;

        public ColumnControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bubbles up from the control when the scale button is clicked; a parent decides how to
        /// enlarge.
        /// </summary>
        public static readonly RoutedEvent ScaleEnlargeRoutedEvent = EventManager.RegisterRoutedEvent("ScaleEnlarge",
           RoutingStrategy.Bubble, typeof(EventHandler<ColumnControlRoutedEventArgs>), typeof(ColumnControl));

        // Provide CLR accessors for the event  
        public event RoutedEventHandler ScaleEnlarge
        {
            add { AddHandler(ScaleEnlargeRoutedEvent, value); }
            remove { RemoveHandler(ScaleEnlargeRoutedEvent, value); }
        }
        /// <summary>
        /// Bubbles up from the control when the close button is clicked; the control does not close
        /// anything itself.
        /// </summary>
        public static readonly RoutedEvent CloseWinRoutedEvent = EventManager.RegisterRoutedEvent("CloseWin",
           RoutingStrategy.Bubble, typeof(EventHandler<ColumnControlRoutedEventArgs>), typeof(ColumnControl));

        // Provide CLR accessors for the event  
        public event RoutedEventHandler CloseWin
        {
            add { AddHandler(CloseWinRoutedEvent, value); }
            remove { RemoveHandler(CloseWinRoutedEvent, value); }
        }

        /// <summary>
        /// 对照柱数据，不对照则不赋值
        /// </summary>
        public ColumnData CompareColumn
        {
            get { return (ColumnData)GetValue(CompareColumnProperty); }
            set { SetValue(CompareColumnProperty, value); }
        }
        public static readonly DependencyProperty CompareColumnProperty =
            DependencyProperty.Register("CompareColumn", typeof(ColumnData), typeof(ColumnControl));
        /// <summary>
        /// 列宽
        /// </summary>
        public double ColumnWidth
        {
            get { return (double)GetValue(ColumnWidthProperty); }
            set { SetValue(ColumnWidthProperty, value); }
        }
        public static readonly DependencyProperty ColumnWidthProperty =
            DependencyProperty.Register("ColumnWidth", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 列间距
        /// </summary>
        public Thickness ColumnMargin
        {
            get { return (Thickness)GetValue(ColumnMarginProperty); }
            set { SetValue(ColumnMarginProperty, value); }
        }
        public static readonly DependencyProperty ColumnMarginProperty =
            DependencyProperty.Register("ColumnMargin", typeof(Thickness), typeof(ColumnControl));

        /// <summary>
        /// 签宽
        /// </summary>
        public double LabelWidth
        {
            get { return (double)GetValue(LabelWidthProperty); }
            set { SetValue(LabelWidthProperty, value); }
        }
        public static readonly DependencyProperty LabelWidthProperty =
            DependencyProperty.Register("LabelWidth", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 签间距
        /// </summary>
        public Thickness LabelMargin
        {
            get { return (Thickness)GetValue(LabelMarginProperty); }
            set { SetValue(LabelMarginProperty, value); }
        }
        public static readonly DependencyProperty LabelMarginProperty =
            DependencyProperty.Register("LabelMargin", typeof(Thickness), typeof(ColumnControl));

        /// <summary>
        /// 备注宽
        /// </summary>
        public double DescriptWidth
        {
            get { return (double)GetValue(DescriptWidthProperty); }
            set { SetValue(DescriptWidthProperty, value); }
        }
        public static readonly DependencyProperty DescriptWidthProperty =
            DependencyProperty.Register("DescriptWidth", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 备注高
        /// </summary>
        public double DescriptHeight
        {
            get { return (double)GetValue(DescriptHeightProperty); }
            set { SetValue(DescriptHeightProperty, value); }
        }
        public static readonly DependencyProperty DescriptHeightProperty =
            DependencyProperty.Register("DescriptHeight", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 备注字号
        /// </summary>
        public double DescriptFontSize
        {
            get { return (double)GetValue(DescriptFontSizeProperty); }
            set { SetValue(DescriptFontSizeProperty, value); }
        }
        public static readonly DependencyProperty DescriptFontSizeProperty =
            DependencyProperty.Register("DescriptFontSize", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 显示悬浮提示
        /// </summary>
        public bool TipVisible
        {
            get { return (bool)GetValue(TipVisibleProperty); }
            set
            {
                // Hidden rather than Collapsed, so the tip area keeps its space in the layout.
                if (value)
                {
                    this.tipVb.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.tipVb.Visibility = System.Windows.Visibility.Hidden;
                }
                SetValue(TipVisibleProperty, value);
            }
        }
        public static readonly DependencyProperty TipVisibleProperty =
            DependencyProperty.Register("TipVisible", typeof(bool), typeof(ColumnControl));

        public string DotTip
        {
            get { return (string)GetValue(DotTipProperty); }
            set { SetValue(DotTipProperty, value); }
        }
        public static readonly DependencyProperty DotTipProperty =
            DependencyProperty.Register("DotTip", typeof(string), typeof(ColumnControl));

        /// <summary>
        /// 列上字号 以及 底部签字号
        /// </summary>
        public double ColFontSize
        {
            get { return (double)GetValue(ColFontSizeProperty); }
            set { SetValue(ColFontSizeProperty, value); }
        }
        public static readonly DependencyProperty ColFontSizeProperty =
            DependencyProperty.Register("ColFontSize", typeof(double), typeof(ColumnControl));

        /// <summary>
        /// 是否显示对照柱
        /// </summary>
        public bool IsComColVisible
        {
            get { return (bool)GetValue(IsComColVisibleProperty); }
            set
            {
                // When shown, the answer column takes grid column 0 and the normal chart moves to
                // column 1; when hidden, the chart spans both columns.
                if (value == true)
                {
                    this.keyGrid.Visibility = System.Windows.Visibility.Visible;
                    Grid.SetColumn(normalGrid, 1);
                    Grid.SetColumnSpan(normalGrid, 1);
                }
                else
                {
                    this.keyGrid.Visibility = System.Windows.Visibility.Hidden;
                    Grid.SetColumn(normalGrid, 0);
                    Grid.SetColumnSpan(normalGrid, 2);
                }
                this.SetValue(IsComColVisibleProperty, value);
            }
        }
        public static readonly DependencyProperty IsComColVisibleProperty =
            DependencyProperty.Register("IsComColVisible", typeof(bool), typeof(ColumnControl));

        /// <summary>
        /// 是否显示文字说明
        /// </summary>
        public Visibility DescriptVisible
        {
            get { return (Visibility)GetValue(DescriptVisibleProperty); }
            set
            {
                SetValue(DescriptVisibleProperty, value);
            }
        }
        public static readonly DependencyProperty DescriptVisibleProperty =
            DependencyProperty.Register("DescriptVisible", typeof(Visibility), typeof(ColumnControl));

        /// <summary>
        /// 是否横式显示
        /// </summary>
        public bool IsVerticle
        {
            get { return (bool)GetValue(IsVerticleProperty); }
            set
            {
                // Switches between the two separate chart grids; only the visible one is filled by
                // ShowData.
                if (value == true)
                {
                    this.normalGrid.Visibility = System.Windows.Visibility.Hidden;
                    this.verticleGrid.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.normalGrid.Visibility = System.Windows.Visibility.Visible;
                    this.verticleGrid.Visibility = System.Windows.Visibility.Hidden;
                }
                this.SetValue(IsVerticleProperty, value);
            }
        }
        public static readonly DependencyProperty IsVerticleProperty =
            DependencyProperty.Register("IsVerticle", typeof(bool), typeof(ColumnControl));

        /// <summary>
        ///是否显示按钮
        /// </summary>
        public bool BtnPanelVisible
        {
            get { return (bool)GetValue(BtnPanelVisibleProperty); }
            set
            {
                // The width shrinks to fit only for the horizontal layout with 1 to 6 items: 176
                // per item plus 190 for the answer column. For example, 4 items with the answer
                // column give 4 × 176 + 190 = 894; every other case uses 1266.
                if (value == true)
                {
                    if (!IsVerticle)
                    {
                        double temp = 0;
                        if (IsComColVisible)
                        {
                            temp = 190;
                        }
                        // Uses the count from the last ShowData call, so setting this before new
                        // data is shown sizes the control for the old data.
                        if (data.Count < 7 && data.Count > 0)
                        {
                            this.Width = 176 * data.Count + temp; ;
                        }
                        else
                        {
                            this.Width = 1266;
                        }
                    }
                    else
                    {
                        this.Width = 1266;
                    }

                    this.ccpanel.Visibility = System.Windows.Visibility.Visible;
                    // Moves keyboard focus to the scale button once the panel is visible.
                    scaleBtn.Focus();
                }
                else
                {
                    // Hiding the panel always restores the full width.
                    this.Width = 1266;
                    this.ccpanel.Visibility = System.Windows.Visibility.Hidden;
                }
                this.SetValue(BtnPanelVisibleProperty, value);
            }
        }
        public static readonly DependencyProperty BtnPanelVisibleProperty =
            DependencyProperty.Register("BtnPanelVisible", typeof(bool), typeof(ColumnControl));

        /// <summary>
        /// Returns the value of one grid step so that GRID_NUM steps reach at least max; the step
        /// is always 1, 2 or 5 times a power of ten. For example, 35 gives num 3, factor 5, step 5
        /// (top 50). 200 stays exactly divisible: num 20, then 2, multi 10, step 20 (top 200). 150
        /// gives num 15, which is not a multiple of ten, then 1, so factor 2 and step 20 (top 200).
        /// </summary>
        private Int32 calcInterval(Int32 max)
        {
            if (max <= GRID_NUM)
            {
                return 1;
            }
            else
            {
                // Tracks whether max is an exact multiple of the step sizes tried; an exact fit
                // allows the smaller factor.
                bool divideExactly = max % GRID_NUM == 0;
                Int32 num = max / GRID_NUM;
                Int32 multi = 1;
                Int32 factor = 1;
                // Scales num down to a single digit and keeps the removed powers of ten in multi.
                while (num > 9)
                {
                    if (divideExactly && num % GRID_NUM != 0)
                    {
                        divideExactly = false;
                    }

                    num /= GRID_NUM;
                    multi *= GRID_NUM;
                }

                if (num == 1)
                {
                    factor = divideExactly ? 1 : 2;
                }
                else if (num == 2)
                {
                    factor = divideExactly ? 2 : 5;
                }
                else if (num < 5)
                {
                    factor = 5;
                }
                else if (num == 5)
                {
                    factor = divideExactly ? 5 : GRID_NUM;
                }
                else
                {
                    factor = GRID_NUM;
                }

                // For max from 1 to 10 the step is 1, so each grid line stands for one unit.
                return factor * multi;
            }
        }

        /// <summary>
        /// Goes through the IsComColVisible setter so the chart grid also reclaims the answer
        /// column's space.
        /// </summary>
        public void ClearData()
        {
            this.IsComColVisible = false;
            this.keyNumLabel.Content = "";
            keyRect.Height = 0;
            this.rectList.ItemsSource = null;
            this.labelList.ItemsSource = null;
            this.vRectList.ItemsSource = null;
            this.vLabelList.ItemsSource = null;
        }

        public void SetScaleFocus()
        {
            scaleBtn.Focus();
        }

        /// <summary>
        /// Highlights items whose name appears as a substring of the given string, for example "AC"
        /// highlights A and C; items that do not match keep their current state.
        /// </summary>
        public void ShowHighLight(string name)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (name.Contains(data[i].Name))
                {
                    data[i].IsHighlight = true;
                }
            }
        }

        /// <summary>
        /// Clears the highlight on every item from the last ShowData call.
        /// </summary>
        public void HideHighLight()
        {
            for (int i = 0; i < data.Count; i++)
            {
                data[i].IsHighlight = false;
            }
        }

        /// <summary>
        /// Safe to call from a background thread: Invoke runs the layout on the control's
        /// dispatcher and waits for it to finish.
        /// </summary>
        public void ShowData(ObservableCollection<ColumnData> data)
        {
           
            this.Dispatcher.Invoke(new Action(() =>
                {
                    if (this.IsVerticle)
                    {
                        VerticleShow(data);
                    }
                    else
                    {
                        HorizontalShow(data);
                    }
                }));
            
        }

        /// <summary>
        /// 横版显示百分比图
        /// </summary>
        /// <param name="data"></param>
        private void HorizontalShow(ObservableCollection<ColumnData> data)
        {
            // The item count decides between fixed sizes below 7 items and sizes divided out of
            // the available width from 7 items up.
            Int32 c = data.Count;
            double uw = 1266;//屏幕宽度
            double temp = 0;
            // The answer column takes 190 of the 1266 width, leaving 1076 for the other columns.
            if (this.IsComColVisible)
            {
                uw = 1076;
                this.col.Width = new GridLength(190);
                temp = 190;
            }
            else
            {
                this.col.Width = new GridLength(0);
            }

            #region 格式设定
            if (c < 7)//少于7列
            {
                // Shrink-to-fit width here matches what the BtnPanelVisible setter computes.
                if (this.BtnPanelVisible && c > 0)
                {
                    this.Width = 176 * c + temp;
                }
                else
                {
                    this.Width = 1266;
                }
                this.LabelWidth = 70;
                this.ColumnWidth = 126;
                this.ColFontSize = 45;
                this.ColumnMargin = new Thickness(25, 0, 25, 0);
                this.LabelMargin = new Thickness(53, 0, 53, 0);
            }
            else//大于等于7列
            {
                this.Width = 1266;
                // For example, 10 items without the answer column give 126.6 per slot.
                double everyw = uw / c;//每份所占宽度
                // If a full 126 column would leave under 20 of spacing, the column shrinks to keep
                // 10 on each side. For example, a 126.6 slot gives width 106.6; otherwise the
                // column stays 126 and is centred in its slot.
                if ((everyw - 126) < 20)
                {
                    this.ColumnWidth = everyw - 20;
                    this.ColumnMargin = new Thickness(10, 0, 10, 0);
                }
                else
                {
                    this.ColumnWidth = 126;
                    this.ColumnMargin = new Thickness((everyw - 126) / 2, 0, (everyw - 126) / 2, 0);
                }
                // The same rule applies to labels of width 70. For example, a 126.6 slot gives
                // 28.3 spacing on each side and keeps width 70.
                if ((everyw - 70) < 20)
                {
                    this.LabelWidth = everyw - 20;
                    this.LabelMargin = new Thickness(10, 0, 10, 0);
                }
                else
                {
                    this.LabelWidth = 70;
                    this.LabelMargin = new Thickness((everyw - 70) / 2, 0, (everyw - 70) / 2, 0);
                }
                // The font follows the label width, for example 0.6 × 70 = 42.
                this.ColFontSize = 0.6 * this.LabelWidth;
            }
            #endregion

            #region 设置柱高度
            // The same ObservableCollection stays bound; it is cleared and refilled with the
            // caller's items.
            this.data.Clear();
            // The tallest possible bar in pixels. For example, a Height of 584 gives (584 - 104) /
            // 8 × 7 - 20 = 400.
            double h = (this.Height - 104) / 8 * 7 - 20;//柱最高能到达的高度
            // Starting at 1 keeps the scale at least 1 when the data is empty or every value is
            // zero or negative.
            double m = 1;
            for (int i = 0; i < data.Count; i++)
            {
                if (m < data[i].Value)
                {
                    m = data[i].Value;
                }
            }
            // For example, a largest value of 35 gives step 5, so the axis top stands for 50.
            Int32 interval = this.calcInterval((Int32)Math.Ceiling(m));
            for (int i = 0; i < data.Count; i++)//设置各柱高度
            {
                // A value equal to the axis top fills the full height h. With step 5 and h 400, a
                // value of 35 gets 35 / 5 × 400 / 10 = 280.
                data[i].HeightScale = data[i].Value / interval * h / GRID_NUM;
                this.data.Add(data[i]);
            }

            // The answer bar uses the same step and height, which come from the other items'
            // values only.
            if (this.IsComColVisible && this.CompareColumn != null)
            {
                this.keyNumLabel.Content = this.CompareColumn.Value.ToString();
                this.keyRect.Height = this.CompareColumn.Value / interval * h / GRID_NUM;
            }
            #endregion


            // Both lists bind the same collection, so bars and labels line up item by item.
            this.rectList.ItemsSource = this.data;
            this.labelList.ItemsSource = this.data;
        }
        /// <summary>
        /// 竖版显示百分比图
        /// </summary>
        /// <param name="data"></param>
        private void VerticleShow(ObservableCollection<ColumnData> data)
        {
            //备注框长高
            this.DescriptHeight = 90;
            // The note box beside each bar is a fixed 240 by 90, whatever the item count.
            this.DescriptWidth = 240;

            // Below 5 rows fixed sizes are used; from 5 rows up sizes are divided out of the 450
            // available height.
            Int32 c = data.Count;
            double ph = 450;//柱底部到顶部高度

            legendLabel.Content = RainData.Properties.Resources.collegend;

            #region 格式设定
            if (c < 5)//少于5行
            {
                this.LabelWidth = 40;
                this.ColumnWidth = 60;
                this.ColFontSize = 26;
                this.ColumnMargin = new Thickness(0, 15, 0, 15);
                this.LabelMargin = new Thickness(0, 25, 0, 25);
            }
            else//大于等于5行
            {
                // For example, 10 rows give a 45 slot. A 60 bar would leave under 20, so the bar
                // becomes 25 thick with 10 spacing. The label also becomes 25, giving a font of 15
                // and a note font of 13.5.
                double everyw = ph / c;//每份所占高度
                if ((everyw - 60) < 20)
                {
                    this.ColumnWidth = everyw - 20;
                    this.ColumnMargin = new Thickness(0, 10, 0, 10);
                }
                else
                {
                    this.ColumnWidth = 60;
                    this.ColumnMargin = new Thickness(0, (everyw - 60) / 2, 0, (everyw - 60) / 2);
                }
                if ((everyw - 40) < 20)
                {
                    this.LabelWidth = everyw - 20;
                    this.LabelMargin = new Thickness(0, 10, 0, 10);
                }
                else
                {
                    this.LabelWidth = 40;
                    this.LabelMargin = new Thickness(0, (everyw - 40) / 2, 0, (everyw - 40) / 2);
                }
                this.ColFontSize = 0.6 * this.LabelWidth;
            }
            // The note font follows the label font in both row-count cases.
            this.DescriptFontSize = this.ColFontSize * 0.9;
            #endregion

            #region 设置柱高度
            this.data.Clear();
            // The longest possible bar uses the current Width. For example, 1266 gives (1266 -
            // 104) / 8 × 5 - 20 = 706.25.
            double w = (this.Width - 104) / 8 * 5 - 20;//柱最高能到达的长度
            double m = 1;
            for (int i = 0; i < data.Count; i++)
            {
                if (m < data[i].Value)
                {
                    m = data[i].Value;
                }
            }
            // The step is chosen the same way as in the horizontal layout, so both orientations
            // share one value scale.
            Int32 interval = this.calcInterval((Int32)Math.Ceiling(m));
            for (int i = 0; i < data.Count; i++)//设置各柱高度
            {
                // HeightScale holds the bar length along the horizontal axis here.
                data[i].HeightScale = data[i].Value / interval * w / GRID_NUM;
                this.data.Add(data[i]);
            }
            #endregion


            // The vertical layout binds its own pair of lists, so switching IsVerticle needs
            // another ShowData call to fill the other grid.
            this.vRectList.ItemsSource = this.data;
            this.vLabelList.ItemsSource = this.data;
        }

        private void Scale_Click(object sender, RoutedEventArgs e)
        {
            // Hides the tip before raising the event, so it does not stay on screen after scaling.
            this.TipVisible = false;
            ColumnControlRoutedEventArgs newEventArgs = new ColumnControlRoutedEventArgs(ScaleEnlargeRoutedEvent, this);
            RaiseEvent(newEventArgs);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ColumnControlRoutedEventArgs newEventArgs = new ColumnControlRoutedEventArgs(CloseWinRoutedEvent, this);
            RaiseEvent(newEventArgs);
        }
    }
}
