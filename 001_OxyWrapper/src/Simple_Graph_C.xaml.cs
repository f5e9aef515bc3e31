using System.Windows.Controls;

namespace OxyWrapper
{
	/// <summary>
	/// Shows a Simple_Graph: pass it to the graph's constructor, which sets the model of plotview.
	/// </summary>
	public partial class Simple_Graph_C : UserControl
	{
		public Simple_Graph_C()
		{
			InitializeComponent();
		}
	}
}
