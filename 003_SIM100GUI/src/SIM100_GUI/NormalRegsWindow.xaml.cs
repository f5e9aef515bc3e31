using System.Windows;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for NormalRegsWindow.xaml
    /// </summary>
    public partial class NormalRegsWindow : Window
    {
        public NormalRegsWindow()
        {
            InitializeComponent();
        }
    }
}
