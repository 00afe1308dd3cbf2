using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;

namespace Rain.PieControls
{
    /// <summary>
    /// Extension methods for PieSegments.
    /// </summary>
    public static class PieCollectionHelper
    {
        /// <summary>
        /// Gets the total for the collection.
        /// </summary>
        /// <param name="collection">Collection to return for.</param>
        /// <returns>Total for the collection.</returns>
        public static double GetTotal(this ObservableCollection<PieSegment> collection)
        {
            // An empty collection totals 0, so callers that divide by the total must guard against
            // zero. A null collection throws ArgumentNullException from Sum.
            return collection.Sum(a => a.Value);
        }
    }
}
