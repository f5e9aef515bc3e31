// Stand-in for LiveCharts' ChartValues<T>: a collection of chart points that tells its
// listeners when it changes.
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }
}
