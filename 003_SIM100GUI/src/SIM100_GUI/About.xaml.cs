using System;
using System.Windows;
using System.Reflection;
using System.IO;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Builds the text from fixed literals; the embedded newline splits it across two lines in
        /// the label.
        /// </summary>
        public static string STR_VersionandCompiled()
        {
            DateTime VC_Time = System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
            return "GUI Version Number: " + "0.9.15" + " \nContoso Ltd. 2018";
        }

        public About()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Label_main exists here because InitializeComponent already ran in the constructor.
            Label_main.Text = STR_VersionandCompiled();
        }
    }
}
