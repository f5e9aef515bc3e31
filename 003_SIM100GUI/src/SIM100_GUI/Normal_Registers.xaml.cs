/*
 * Register view whose checkable menu item toggles a public flag that other code can read.
 */
using System.Windows;
using System.Windows.Controls;
using SFP200_Simpleflash;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for Normal_Registers.xaml
    /// </summary>
    public partial class Normal_Registers : UserControl
    {
        public Normal_Registers()
        {
            InitializeComponent();
            //Zref Selector
            menuitem_zrefselector.IsCheckable = true;
        }

        /// <summary>
        /// Starts false to match the unchecked menu item; each click flips it and sets IsChecked to
        /// match, so the check mark always mirrors the flag.
        /// </summary>
        public bool Update_vleak_zref_flag = false;
        private void menuitem_zrefselector_Click(object sender, RoutedEventArgs e)
        {
            Update_vleak_zref_flag = !Update_vleak_zref_flag;
            menuitem_zrefselector.IsChecked = Update_vleak_zref_flag;
        }

    }
}
