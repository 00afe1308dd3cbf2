using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Rain.Lesson;

namespace Rain.PieControls
{
    /// <summary>
    /// Pie chart of the segments in Data: one slice per segment, sized by its share of the total,
    /// coloured by PiePaletteConverter, with a legend of name, count and share.
    /// </summary>
    public partial class PieChart : UserControl
    {
        private const double R = 100;
        private readonly PiePaletteConverter palette = new PiePaletteConverter();
        private ObservableCollection<PieSegment> data;

        public PieChart()
        {
            InitializeComponent();
        }

        public ObservableCollection<PieSegment> Data
        {
            get { return data; }
            set
            {
                data = value;
                Draw();
            }
        }

        private void Draw()
        {
            pieCanvas.Children.Clear();
            var items = new ObservableCollection<LegendItem>();
            legend.ItemsSource = items;
            if (data == null)
            {
                return;
            }
            double total = data.GetTotal();
            double angle = 0;
            for (int i = 0; i < data.Count; i++)
            {
                var brush = (SolidColorBrush)palette.Convert(i, typeof(Brush), null, CultureInfo.CurrentCulture);
                double share = total > 0 ? data[i].Value / total : 0;
                items.Add(new LegendItem
                {
                    DotColor = brush.Color,
                    Note = data[i].Name,
                    NoteNum = data[i].Value.ToString(CultureInfo.CurrentCulture),
                    TotalNote = share.ToString("P0", CultureInfo.CurrentCulture)
                });
                if (share <= 0)
                {
                    continue;
                }
                pieCanvas.Children.Add(new Path { Fill = brush, Data = Slice(angle, share * 360) });
                angle += share * 360;
            }
        }

        /// <summary>
        /// The slice from start degrees (clockwise from the top) over sweep degrees; a whole circle
        /// when one segment holds everything, since an arc cannot close on itself.
        /// </summary>
        private static Geometry Slice(double start, double sweep)
        {
            var center = new Point(R, R);
            if (sweep >= 360)
            {
                return new EllipseGeometry(center, R, R);
            }
            var figure = new PathFigure { StartPoint = center, IsClosed = true };
            figure.Segments.Add(new LineSegment(OnCircle(start), false));
            figure.Segments.Add(new ArcSegment(OnCircle(start + sweep), new Size(R, R), 0, sweep > 180, SweepDirection.Clockwise, false));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            return geometry;
        }

        private static Point OnCircle(double degrees)
        {
            double rad = degrees * Math.PI / 180;
            return new Point(R + R * Math.Sin(rad), R - R * Math.Cos(rad));
        }
    }
}
