/*
 * Window holding a single-series Simple_Graph that is redrawn after each added point.
 */
using System.Windows;
using System.Windows.Controls;
using OxyWrapper;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for Graph.xaml
    /// </summary>
    public partial class Graph : Window
    {
        public Simple_Graph g;

        public Graph(string title, string label) : base()
        {
            InitializeComponent();
            g = new Simple_Graph(title, new string [] { label }, g_view);
        }


        public void add(double x_val, double y_val)
        {
            // Locking SyncRoot keeps each add and its redraw together; series index 0 is the
            // single label given at construction.
            lock (g.SyncRoot)
            {
                g.add_data(x_val, y_val,0);
                g.redraw();
            }
        }
    }
}
