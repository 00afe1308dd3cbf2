using System.Collections.Generic;

namespace Rain
{
    /// <summary>
    /// A stroke drawn on another device: its points and whether it writes or erases
    /// ("write" / "erase").
    /// </summary>
    public class StrokeS
    {
        public List<StrokePoint> collection = new List<StrokePoint>();
        public string action;
    }
}
