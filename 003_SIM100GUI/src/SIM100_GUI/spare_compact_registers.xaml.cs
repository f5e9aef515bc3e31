/*
 * Adds a firmware-update entry point to a user control. Clicking the icon opens a flashing window
 * limited to SIM100 and hooks two callbacks around the flash. The pre-flash hook reads the
 * module's calibration and saves it to a time-stamped JSON file in the application directory,
 * keeping that path in fwpreflashcalpath. The post-flash hook reads that file back and writes the
 * calibration to the module. The hooks depend on each other only through fwpreflashcalpath: an
 * empty value means nothing was saved, so nothing can be restored.
 */
using System.Windows.Controls;
using ElvoLio;
using System;
using System.Timers;
using System.Windows;
using System.Linq;
using System.Windows.Media.Animation;
using OxyPlot;
using OxyPlot.Series;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using FTD2XX_NET;
using System.Windows.Input;
using Newtonsoft.Json;
using System.IO;
using Microsoft.Win32;
using SIM100_GUI.Properties;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using SFP200_Simpleflash;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for Spare_Compact_Registers.xaml
    /// </summary>
    public partial class Spare_Compact_Registers : UserControl
    {
        SFP200_Simpleflash.MainWindow fwupdatewindow;

        string fwpreflashcalpath = "";

        public Spare_Compact_Registers()
        {
            InitializeComponent();
        }


        private void fwupdateicon_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A new flashing window is built on every click, and ShowDialog blocks until it
            // closes.
            fwupdatewindow = new SFP200_Simpleflash.MainWindow();
            fwupdatewindow.checkBox_SCD.Visibility = Visibility.Collapsed;
            fwupdatewindow.checkBox_SFP200.Visibility = Visibility.Collapsed;
            fwupdatewindow.checkBox_SIM100.Visibility = Visibility.Collapsed;
            // The device checkboxes are hidden, with only SIM100 checked, so the user cannot
            // change the flash target.
            fwupdatewindow.checkBox_SIM100.IsChecked = true;
            // IndexOf gives -1 when the stored dongle ID is not in the list. The combo box then
            // keeps the window's own selection.
            int index = fwupdatewindow.comboBox.Items.IndexOf(Properties.Settings.Default.CAN_dongle_ID);
            if (index != -1)
            {
                fwupdatewindow.comboBox.SelectedIndex = index;
            }

            // The lambdas pass the device name the window supplies to the hooks below and return
            // their results.
            fwupdatewindow.preupdatefw = (sn) => { return preupdatefwhook(sn); };
            fwupdatewindow.postupdatefw = (sn) => { return postupdatefwhook(sn); };
            fwupdatewindow.ShowDialog();

        }



        bool preupdatefwhook(string ftdiname)
        {
            // A null result means the calibration registers could not be read. That case falls
            // through to the error at the end.
            var settings = Settings.Read_calibration(ftdiname, false);

            if (settings != null)
            {

                var sim = new SIM();
                if (!sim.initilize(ftdiname, 4))
                {
                    MessageBox.Show("Failed to read SIM100 part name or read calibration registers.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    fwpreflashcalpath = String.Empty;
                    return false;
                }
                string sn = sim.read_serial_hexstr();
                string fwv = sim.read_firmware_version();
                sim.close();

                // The version string is split on '.' as major.minor.patch. The patch keeps only
                // its leading digits, so "0.99.12b" gives 0, 99 and 12. A string with fewer than
                // three parts makes ElementAt throw.
                int fw_major = int.Parse(fwv.Split('.').ElementAt(0));
                int fw_minor = int.Parse(fwv.Split('.').ElementAt(1));
                int fw_patch = int.Parse(new string(fwv.Split('.').ElementAt(2).TakeWhile(c => Char.IsDigit(c)).ToArray()));

                var calsaved_time = DateTime.Now.ToString().Replace('/', '-').Replace(':', '-').Replace(' ', '_');
                // The saved file's name joins the time stamp, the first 8 characters of the hex
                // serial and the trimmed version. It is placed in the application's base
                // directory.
                fwpreflashcalpath = AppDomain.CurrentDomain.BaseDirectory + calsaved_time + "_" + new string(sn.Take(8).ToArray()) + "_" + fwv.Trim() + "_fwupdate_savedcalib.json";
                var parsed_set = new Settings.Calibration_Settings_Parsed(settings);
                parsed_set.savetofile(fwpreflashcalpath);

                // This tests the version running before the flash, below 0.99.13, for example
                // 0.99.12 or 0.98.20.
                if (fw_major <= 0 &&
                    (fw_minor < 99 ||
                    fw_minor == 99 && fw_patch < 13)
                    )
                {
                    // This is only a notice. The hook still returns true and the flash goes ahead.
                    MessageBox.Show("You are updating to a version of the firmware which invalidates the previous Offset calibration. " +
                "You *must* recalibrate the module for Offset, which can be done through the File->Settings tab in the main window, then the Calibration tab, and lastly clicking the offset button." +
                "\n\nYour calibration values before updating have been saved here:\n" + fwpreflashcalpath, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return true;
            }

            MessageBox.Show("Failed to read SIM100 part name or read calibration registers.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            fwpreflashcalpath = String.Empty;
            return false;
        }


        bool postupdatefwhook(string ftdiname)
        {
            // An empty path means the pre-flash hook failed or did not run, so there is no
            // calibration to restore.
            if (fwpreflashcalpath == String.Empty)
            {
                MessageBox.Show("SIM100 module *must* be recalibrated due to no calibration values found before flashing.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }


            var parsed_set = new Settings.Calibration_Settings_Parsed(fwpreflashcalpath);
            if (parsed_set != null)
            {
                // The parsed JSON values are converted back to the raw register form, and the
                // write's success becomes the hook's result.
                var settings = new Settings.Calibration_Settings_Raw(parsed_set);
                return Settings.Write_calibration(ftdiname, settings, false);
            }
            MessageBox.Show("SIM100 module *must* be recalibrated due to error reading calibration values found in " + fwpreflashcalpath + ".", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);

            return false;
        }
    }
}
