// Stand-in for OxyPlot.Wpf's PlotView, not the renderer: a plain control that holds the plot
// model it is given and draws nothing.
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
    }
}
