/*
 * Observable collection of pie segments that also carries a settable name.
 */
using System.Collections.ObjectModel;

namespace Rain.PieControls
{
    public class PieDataCollection<T> : ObservableCollection<T> where T:PieSegment
    {
        public string CollectionName { get; set; }
        public PieDataCollection()
            : base()
        { }
    }
}
