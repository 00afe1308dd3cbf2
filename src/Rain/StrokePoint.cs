namespace Rain
{
    /// <summary>
    /// One point of a pen stroke as it is sent in the touch data ("SP", "data_points") and read
    /// back from remote strokes: position, pen tip size, pressure and the time in ticks.
    /// </summary>
    public class StrokePoint
    {
        public double x;
        public double y;
        public double w;
        public double h;
        public float p;
        public long t;

        public StrokePoint(double x, double y, double width, double height, float pressure, long ticks)
        {
            this.x = x;
            this.y = y;
            w = width;
            h = height;
            p = pressure;
            t = ticks;
        }
    }
}
