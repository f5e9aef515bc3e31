/*
 * Provides a settings window that chooses an FTDI serial port, checks that a SIM device answers on
 * it, and reads, edits, writes and calibrates that device's gain, offset, threshold and maximum
 * working voltage registers. Window_Loaded and the refresh button fill the port list through
 * Load_FTDI_Devices, and its connection test decides whether the other tabs are enabled. No
 * handler keeps a connection open: each one opens its own SIM on
 * Properties.Settings.Default.CAN_dongle_ID and closes it before returning.
 * Calibration_Settings_Raw holds register integers and Calibration_Settings_Parsed holds
 * percentages and volts, and they convert into each other. The calibration routines sample on the
 * UI thread, so the window blocks while they run, and DoEvents is used to repaint the log between
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FTD2XX_NET;
using ElvoLio;
using OxyPlot;
using System.Threading;
using SFP200_Simpleflash;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using System.IO;
using Newtonsoft.Json;
using CommonMark;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Text shown in a message box before each of the three calibration routines starts, since
        /// each routine blocks the UI for its whole run.
        /// </summary>
        public string calibmsg = "The GUI may be unresponsive until calibration completes. This process may take from 30 seconds up to a few minutes.";

        /// <summary>
        /// Loaded event for settings window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // All three tabs start disabled. They are enabled only by a successful connection test
            // in Load_FTDI_Devices or comboBox_FTDI_DropDownClosed.
            tab_general.IsEnabled = false;
            Tab_configuration.IsEnabled = false;
            Tab_Calibration.IsEnabled = false;
            try
            {
                // Enumerating ports goes through the FTDI driver and may throw; the exception is
                // reported in an error window and the window still finishes loading.
                Load_FTDI_Devices();

            }
            catch(Exception ee)
            {
                Error_Window ew = new Error_Window("Attempting to get a list of all FTDI ports on the system failed.", "FTDI port query failed",ee);
                ew.ShowDialog();
            }

            // The debugging flag lives on the main window and is read once here, so changing it
            // later does not change this window's layout until it is reopened.
            bool debug = (Application.Current.MainWindow as MainWindow).debugging_enabled;
            // The chassis and Vx1/Vx2 calibration buttons, the apply checkbox, the DMM voltage
            // entry, the guide and the zero button appear only with debugging on. The offset
            // calibration button is not changed here.
            Button_Calib_Chassis.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Button_Calib_vx1vx2.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Checkbox_ApplyCalib.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            textbox_CalibrationDMMVoltage.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Seperator_Calib_Top.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Seperator_Calib_Bottom.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Button_Guide.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Label_Calibration_Voltage.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
            Button_Calib_zero.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;

            // The gain and NC threshold boxes can only be edited in debug mode. Button_Write_Click
            // also sends those four values only in debug mode, so without it they are display
            // only.
            Textbox_VCh_Calib.IsReadOnly = !debug;
            Textbox_VN_Calib.IsReadOnly = !debug;
            Textbox_VP_Calib.IsReadOnly = !debug;
            Textbox_VChNC_Threshold.IsReadOnly = !debug;
        }

        /// <summary>
        /// Tests whether a SIM can be opened on the given port and returns true if the first
        /// attempt or one retry 300 ms later succeeds. Each attempt uses a new SIM that is closed
        /// before returning, so no connection stays open. Any exception counts as failure.
        /// </summary>
        private bool attempt_connection(string ftdiname)
        {
            Debug_Logger.add("attempt_connection for " + ftdiname, Debug_Logger.Entry.Severity.Log);
            try
            {
                //check if able to connect to sim first time
                SIM tempSim = new SIM();
                // A failed first attempt is closed and logged before the retry, so two SIM
                // instances are never open on the port together.
                if (!tempSim.initilize(ftdiname))
                {
                    tempSim.close();
                    Debug_Logger.add("attempt_connection failed first time for FTDI port [" + ftdiname + "]", Debug_Logger.Entry.Severity.Log);
                    //if false retry again for device was recently plugged in.
                    Thread.Sleep(300);

                    // The retry uses a new instance instead of re-initialising the failed one.
                    SIM tempSim2 = new SIM();
                    if (tempSim2.initilize(ftdiname))
                    {
                                tempSim2.close();
                    }
                    else
                    {
                        tempSim2.close();
                        Debug_Logger.add("attempt_connection failed second time for FTDI port [" + ftdiname + "]", Debug_Logger.Entry.Severity.Log);
                        return false;
                    }
                }
            tempSim.close();

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the serial number, part name and firmware version boxes from the device on the
        /// saved port. On a failed connection it shows an error and leaves the boxes unchanged.
        /// </summary>
        private void get_general_registers()
        {
            SIM temp_sim = new SIM();
            if (!temp_sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                temp_sim.close();
                Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                fwindow.ShowDialog();
                return;
            }
 
            // All three reads use the same connection, which is closed only after the last one.
            textBox_serialnum.Text = temp_sim.read_serial_hexstr();
            textBox_partname.Text = temp_sim.read_partname();
            textbox_firmware_version.Text = temp_sim.read_firmware_version();

            temp_sim.close();
        }



        /// <summary>
        /// Runs when the port drop-down closes. It saves the chosen entry as the port setting first
        /// and then tests it, so a port that fails the test is still saved.
        /// </summary>
        private void comboBox_FTDI_DropDownClosed(object sender, EventArgs e)
        {
            // -1 means the drop-down closed with no entry selected; the saved port and the tab
            // states are left as they are.
            if (comboBox_FTDI.SelectedIndex == -1)
            {
                return;
            }
            // The log message is split around the save so it records the old port, then the new
            // one.
            Debug_Logger.add("- Changing FTDI port from [" + Properties.Settings.Default.CAN_dongle_ID + "] to ", Debug_Logger.Entry.Severity.Log);
            Properties.Settings.Default.CAN_dongle_ID = comboBox_FTDI.Items[comboBox_FTDI.SelectedIndex].ToString();
            Properties.Settings.Default.Save();
            Debug_Logger.add("[" + Properties.Settings.Default.CAN_dongle_ID + "]\n", Debug_Logger.Entry.Severity.Log);
            // OK stays disabled while the test runs and is re-enabled only if the test succeeds.
            button_OK_FTDI.IsEnabled = false;
            if (!attempt_connection(Properties.Settings.Default.CAN_dongle_ID))
            {
                Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                
                // Choosing the blank entry is how the port is deselected, so no error window
                // appears for it, but the tabs are still disabled below.
                if (!(Properties.Settings.Default.CAN_dongle_ID.Trim() == String.Empty))
                {
                    fwindow.ShowDialog();
                }

                tab_general.IsEnabled = false;
                Tab_configuration.IsEnabled = false;
                Tab_Calibration.IsEnabled = false;
            }
            else
            {
                button_OK_FTDI.IsEnabled = true;
                tab_general.IsEnabled = true;
                Tab_configuration.IsEnabled = true;
                Tab_Calibration.IsEnabled = true;
            }
        }



        /// <summary>
        /// Rebuilds the port drop-down from the FTDI driver's device list, selects the saved port
        /// if it is found, and enables the tabs and OK button if the saved port answers. It only
        /// enables controls and never disables them, so after a failed test they keep their earlier
        /// state.
        /// </summary>
        private void Load_FTDI_Devices()
        {
            //clear list first
            comboBox_FTDI.Items.Clear();
            //add in a blank item so user can unselect FTDI port
            comboBox_FTDI.Items.Add(String.Empty);
            // The device count is read first so the info array can be sized to match before
            // GetDeviceList fills it.
            FTDI tempFTDI = new FTDI();
            uint ftdicount = 0;
            tempFTDI.GetNumberOfDevices(ref ftdicount);
            FTDI.FT_DEVICE_INFO_NODE[] ftlist = new FTDI.FT_DEVICE_INFO_NODE[ftdicount];
            FTDI.FT_STATUS ftStatus = tempFTDI.GetDeviceList(ftlist);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to get FTDI device list", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UInt32 ftdiDeviceCount = 0;
            ftStatus = tempFTDI.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to get number of devices", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The list is cleared again so that item i lines up with ftlist[i] in both loops
            // below.
            comboBox_FTDI.Items.Clear();
            for (int i = 0; i < ftdiDeviceCount; i++)
            {
                comboBox_FTDI.Items.Add(ftlist[i].SerialNumber.ToString());
                // An entry with an empty serial number is still added and then renamed, which
                // keeps the index alignment. For example, with devices "A1" and "" the items are
                // "A1", "FTDI taken", then the trailing blank.
                if (ftlist[i].SerialNumber.ToString() == String.Empty)
                {
                    comboBox_FTDI.Items[i] = "FTDI taken";
                }
            }
            // A trailing blank entry lets the user deselect the port, and it is the default
            // selection when the saved ID matches no device.
            comboBox_FTDI.Items.Add(String.Empty);
            comboBox_FTDI.SelectedIndex = comboBox_FTDI.Items.Count - 1;
            // Moves the selection to the device whose serial equals the saved port. If several
            // match, the last one wins.
            for (int i = 0; i < ftdiDeviceCount; i++)
            {
                if (ftlist[i].SerialNumber.ToString() == Properties.Settings.Default.CAN_dongle_ID.ToString())
                {
                    comboBox_FTDI.SelectedIndex = i;
                }
            }
            comboBox_FTDI.IsEnabled = true;
            //works for attempting to connect to a new FTDI port after previously not using it
            if (attempt_connection(Properties.Settings.Default.CAN_dongle_ID))
            {
                button_OK_FTDI.IsEnabled = true;
                tab_general.IsEnabled = true;
                Tab_configuration.IsEnabled = true;
                Tab_Calibration.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same enumeration and error handling as at load, run on demand so newly plugged devices
        /// appear.
        /// </summary>
        private void button_refresh_FTDI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Load_FTDI_Devices();
            }
            catch (Exception ee)
            {
                Error_Window ew = new Error_Window("Attempting to get a list of all FTDI ports on the system failed.", "FTDI port query failed", ee);
                ew.ShowDialog();
            }

        }

        /// <summary>
        /// OK only closes the window. The port was already saved when the drop-down closed.
        /// </summary>
        private void button_OK_FTDI_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Device details are read from hardware on every mouse-up on the General tab, not cached.
        /// </summary>
        private void tab_general_MouseUp(object sender, MouseButtonEventArgs e)
        {
            get_general_registers();

        }

        /// <summary>
        /// Calibration values as the integers written to and read from the device registers. Gains
        /// are in the format produced by SIM.calc_percentto_SFP, while offsets and the NC threshold
        /// are volts times one million.
        /// </summary>
        public class Calibration_Settings_Raw
        {
            public int VN_Calib;
            public int VP_Calib;
            public int VCh_Calib;

            public int VN_Offset;
            public int VP_Offset;
            public int VCh_Offset;

            public int NC_Threshold;
            public UInt16 MaximumWorkingVoltage;

            /// <summary>
            /// All-zero defaults. Read_calibration fills this object field by field, and JSON
            /// deserialisation creates it through this constructor.
            /// </summary>
            public Calibration_Settings_Raw()
            {
                this.VN_Calib = 0;
                this.VP_Calib = 0;
                this.VCh_Calib = 0;
                this.VN_Offset = 0;
                this.VP_Offset = 0;
                this.VCh_Offset = 0;
                this.NC_Threshold = 0;
                this.MaximumWorkingVoltage = 0;
            }

            /// <summary>
            /// Converts human units to register integers. Gains are percentages, so they are
            /// divided by 100 into a fraction before conversion. Volts are multiplied by 1,000,000
            /// and truncated toward zero, so 0.5 V becomes 500000 and -0.0000015 V becomes -1.
            /// </summary>
            public Calibration_Settings_Raw(Calibration_Settings_Parsed parsed)
            {
                this.VN_Calib = SIM.calc_percentto_SFP(parsed.Calib_BatteryNeg / 100); //SFP, is 100% of correction
                this.VP_Calib = SIM.calc_percentto_SFP(parsed.Calib_BatteryPos / 100);
                this.VCh_Calib = SIM.calc_percentto_SFP(parsed.Calib_Chassis / 100);
                this.VN_Offset = (int)(parsed.Offset_BatteryNeg * 1000 * 1000);
                this.VP_Offset = (int)(parsed.Offset_BatteryPos * 1000 * 1000);
                this.VCh_Offset = (int)(parsed.Offset_Chassis * 1000 * 1000);
                this.NC_Threshold = (int)(parsed.NC_Threshold * 1000 * 1000);
                // The cast drops any fractional part, so a maximum of 500.7 becomes 500.
                this.MaximumWorkingVoltage = (UInt16)parsed.Battery_Max;
            }

            /// <summary>
            /// Produces one label and hexadecimal value per register for display. A negative int
            /// prints as its 32-bit two's complement, so -1 gives "FFFFFFFF", and a maximum of 500
            /// gives "1F4".
            /// </summary>
            public List<string> to_hex()
            {
                return new List<string>{
                    "MaximumWorkingVoltage 0x" + this.MaximumWorkingVoltage.ToString("X"),
                    "VN_Calib 0x" + this.VN_Calib.ToString("X"),
                    "VP_Calib 0x" + this.VP_Calib.ToString("X"),
                    "VCh_Calib 0x" + this.VCh_Calib.ToString("X"),
                    "VN_Offset 0x" + this.VN_Offset.ToString("X"),
                    "VP_Offset 0x" + this.VP_Offset.ToString("X"),
                    "VCh_Offset 0x" + this.VCh_Offset.ToString("X"),
                    "NC_Threshold 0x" + this.NC_Threshold.ToString("X"),
                };
            }
            /// <summary>
            /// Writes the raw register form as JSON. An empty path opens a save dialog, and
            /// cancelling it returns without writing. An existing file at the path is overwritten.
            /// </summary>
            public static void savetofile(Calibration_Settings_Raw raw, string filepath = "")
            {
                string serialized = JsonConvert.SerializeObject(raw);
                if (filepath == String.Empty)
                {
                    SaveFileDialog sfd = new SaveFileDialog();
                    if (sfd.ShowDialog() == true)
                    {
                        filepath = sfd.FileName;
                    }
                    else
                    {
                        return;
                    }
                }
                System.IO.File.WriteAllText(filepath, serialized);
            }

            /// <summary>
            /// Reads a raw-form JSON file, asking for a path when none is given. It returns null if
            /// the dialog is cancelled, so callers must check for null.
            /// </summary>
            public static Calibration_Settings_Raw readfromfile(string filepath = "")
            {
                if (filepath == String.Empty)
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    if (ofd.ShowDialog() == false)
                    {
                        return null;
                    }
                    filepath = ofd.FileName;
                }
                return JsonConvert.DeserializeObject<Calibration_Settings_Raw>(File.ReadAllText(filepath));
            }
        }
 

        /// <summary>
        /// The same calibration in human units: gains as percentages, offsets and threshold in
        /// volts, and the battery maximum in volts. This is the form the textboxes show and that
        /// Button_SavetoFile and Button_ReadFromFile store.
        /// </summary>
        public class Calibration_Settings_Parsed
        {
            public double Calib_BatteryNeg;
            public double Calib_BatteryPos;
            public double Calib_Chassis;

            public double Offset_BatteryNeg;
            public double Offset_BatteryPos;
            public double Offset_Chassis;
            public double NC_Threshold;
            public double Battery_Max;

            /// <summary>
            /// This parameterless constructor is the one chosen for "new
            /// Calibration_Settings_Parsed { ... }", because C# prefers it over the one whose only
            /// parameter is optional. Newtonsoft.Json also uses it when deserialising, so
            /// deserialising does not open a file dialog.
            /// </summary>
            public Calibration_Settings_Parsed()
            {
                this.Calib_BatteryNeg = 0;
                this.Calib_BatteryPos = 0;
                this.Calib_Chassis = 0;
                this.Offset_BatteryNeg = 0;
                this.Offset_BatteryPos = 0;
                this.Offset_Chassis = 0;
                this.NC_Threshold = 0;
                this.Battery_Max = 0;
            }
            /// <summary>
            /// Loads a parsed-form JSON file into this instance, asking for a path when none is
            /// given. If the dialog is cancelled the path stays empty and File.ReadAllText throws,
            /// so the object is never built.
            /// </summary>
            public Calibration_Settings_Parsed(string filepath = "")
            {

                if (filepath == String.Empty)
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    if (ofd.ShowDialog() == true)
                    {
                        filepath = ofd.FileName;
                    }
                }
                // The file is deserialised into a temporary instance and then copied field by
                // field, because a constructor cannot replace its own instance.
                var loadedparsed = JsonConvert.DeserializeObject<Calibration_Settings_Parsed>(File.ReadAllText(filepath));
                this.Calib_BatteryNeg = loadedparsed.Calib_BatteryNeg;
                this.Calib_BatteryPos = loadedparsed.Calib_BatteryPos;
                this.Calib_Chassis = loadedparsed.Calib_Chassis;

                this.Offset_BatteryPos = loadedparsed.Offset_BatteryPos;
                this.Offset_BatteryNeg = loadedparsed.Offset_BatteryNeg;
                this.Offset_Chassis = loadedparsed.Offset_Chassis;
                this.NC_Threshold = loadedparsed.NC_Threshold;
                this.Battery_Max = loadedparsed.Battery_Max;
            }

            /// <summary>
            /// Inverse of the Raw-from-Parsed conversion. For example, an offset register of -12000
            /// becomes -0.012 V, and a gain register is converted to a fraction and then multiplied
            /// by 100 to give a percentage.
            /// </summary>
            public Calibration_Settings_Parsed(Calibration_Settings_Raw raw)
            {
                this.Calib_BatteryNeg = SIM.calc_SFP_topercent(raw.VN_Calib) * 100;
                this.Calib_BatteryPos = SIM.calc_SFP_topercent(raw.VP_Calib) * 100;
                this.Calib_Chassis = SIM.calc_SFP_topercent(raw.VCh_Calib) * 100;
                // Dividing by 1000.0 first makes the division floating point, so values such as 1
                // become 0.000001 instead of 0.
                this.Offset_BatteryNeg = raw.VN_Offset / 1000.0 / 1000;
                this.Offset_BatteryPos = raw.VP_Offset / 1000.0 / 1000;
                this.Offset_Chassis = raw.VCh_Offset / 1000.0 / 1000;
                this.NC_Threshold = raw.NC_Threshold / 1000.0 / 1000;
                this.Battery_Max = raw.MaximumWorkingVoltage;
            }

            /// <summary>
            /// Same save behaviour as the raw form, but it writes the percentage and volt fields,
            /// so the two file shapes are not interchangeable.
            /// </summary>
            public void savetofile(string filepath = "")
            {
                string serialized = JsonConvert.SerializeObject(this);
                if (filepath == String.Empty)
                {
                    SaveFileDialog sfd = new SaveFileDialog();
                    if (sfd.ShowDialog() == true)
                    {
                        filepath = sfd.FileName;
                    }
                    else
                    {
                        return;
                    }
                }
                System.IO.File.WriteAllText($@"{filepath}", serialized);
            }
        }
        /// <summary>
        /// Reads every calibration register into a raw object over a connection used only for this
        /// call. It returns null when the connection fails, and shows an error window first only if
        /// showfailwindow is true.
        /// </summary>
        public static Calibration_Settings_Raw Read_calibration(string ftdiname, bool showfailwindow)
        {
            SIM sim = new SIM();

            if (!sim.initilize(ftdiname))
            {
                sim.close();
                if (showfailwindow)
                {
                    Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(ftdiname), "Failed to Connect to SIM100!");
                    fwindow.ShowDialog();
                }
                return null;
            }
            Calibration_Settings_Raw raw = new Calibration_Settings_Raw();
            // The maximum working voltage is read as a request followed by a 2-byte reply instead
            // of through get_register.
            sim.send_request((byte)(Registers.Addr.Maximum_Working_Voltage));
            var bytes = sim.get_reply((byte)(Registers.Addr.Maximum_Working_Voltage), 2);
            raw.MaximumWorkingVoltage = 0;
            // The reply is high byte first: bytes 0x01, 0xF4 give 0x0100 + 0xF4 = 500.
            raw.MaximumWorkingVoltage = (ushort)(bytes[0] << 8);
            raw.MaximumWorkingVoltage += (ushort)bytes[1];
            // The pause after the request/reply exchange is 100 ms, and the same value is passed
            // to each get_register call below.
            int waittime = 100; //ms
            System.Threading.Thread.Sleep(waittime);
            raw.VN_Calib = sim.get_register(Registers.Addr.Voltage_Gain_0, waittime);

            raw.VP_Calib = sim.get_register(Registers.Addr.Voltage_Gain_1, waittime);
            raw.VCh_Calib = sim.get_register(Registers.Addr.Voltage_Gain_2, waittime);

            raw.VN_Offset = sim.get_register(Registers.Addr.Voltage_Offset_0, waittime);
            raw.VP_Offset = sim.get_register(Registers.Addr.Voltage_Offset_1, waittime);
            raw.VCh_Offset = sim.get_register(Registers.Addr.Voltage_Offset_2, waittime);

            raw.NC_Threshold = sim.get_register(Registers.Addr.Voltage_ChNC_Threshold, waittime);
            sim.close();
            return raw;

        }

        /// <summary>
        /// Writes a raw calibration to the device and returns true only if every send finishes
        /// without an exception. Only the maximum working voltage is read back and compared; the
        /// other registers are sent without verification.
        /// </summary>
        public static bool Write_calibration(string ftdiname, Calibration_Settings_Raw cals, bool showfailwindow)
        {

            SIM sim = new SIM();
            if (!sim.initilize(ftdiname))
            {
                sim.close();
                if (showfailwindow)
                {
                    Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(ftdiname), "Failed to Connect to SIM100!");
                    fwindow.ShowDialog();
                }
                return false;
            }
            try
            {
                // BitConverter.GetBytes on a little-endian PC gives the low byte first, so 500 is
                // sent as 0xF4, 0x01. The reply is decoded high byte first below, and the decoded
                // value must equal 500.
                sim.send_data((byte)Registers.Addr.Maximum_Working_Voltage, BitConverter.GetBytes(cals.MaximumWorkingVoltage), 500);
                var bytes = sim.get_reply((byte)Registers.Addr.Maximum_Working_Voltage, 2);
                if ((ushort)((ushort)(bytes[0] << 8) + (ushort)bytes[1]) != cals.MaximumWorkingVoltage)
                {
                    // A mismatch is raised as an exception so that it takes the same catch path as
                    // send failures, which closes the connection and returns false.
                    throw new Exception();
                }

                // If a later send throws, the registers written before it keep their new values on
                // the device, because nothing is rolled back.
                sim.send_data(Registers.Addr.Voltage_Gain_0, cals.VN_Calib, 300);
                sim.send_data(Registers.Addr.Voltage_Gain_1, cals.VP_Calib, 300);
                sim.send_data(Registers.Addr.Voltage_Gain_2, cals.VCh_Calib, 300);

                sim.send_data(Registers.Addr.Voltage_Offset_0, cals.VN_Offset, 300);
                sim.send_data(Registers.Addr.Voltage_Offset_1, cals.VP_Offset, 300);
                sim.send_data(Registers.Addr.Voltage_Offset_2, cals.VCh_Offset, 300);

                sim.send_data(Registers.Addr.Voltage_ChNC_Threshold, cals.NC_Threshold, 200);
            }
            catch (Exception)
            {
                MessageBox.Show("Failed parsing or sending or verfying write", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                sim.close();
                return false;
            }
            sim.close();
            return true;
        }

        /// <summary>
        /// Sends the values in the textboxes to the device on the saved port. Parsing happens
        /// inside the try block, one value at a time between sends. A box that does not parse stops
        /// the sequence, and the values already sent stay on the device.
        /// </summary>
        private void Button_Write_Click(object sender, RoutedEventArgs e)
        {

            SIM sim = new SIM();
            if (!sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                sim.close();
                Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                fwindow.ShowDialog();
                return;
            }
            try
            {

                // UInt16.Parse throws for text that is not a number or is outside 0 to 65535, such
                // as "70000". That exception reaches the catch before anything is sent.
                UInt16 MaximumWorkingVoltage = UInt16.Parse(textbox_MaximumWorkingVoltage.Text);
                sim.send_data((byte)Registers.Addr.Maximum_Working_Voltage, BitConverter.GetBytes(MaximumWorkingVoltage), 500);
                var bytes = sim.get_reply((byte)Registers.Addr.Maximum_Working_Voltage, 2);
                if (((UInt16)(bytes[0] << 8) + (UInt16)bytes[1]) != MaximumWorkingVoltage)
                {
                    throw new Exception();
                }



                // Offsets are taken in volts and scaled to register units as in
                // Calibration_Settings_Raw. For example, "0.01" becomes 10000.
                sim.send_data(Registers.Addr.Voltage_Offset_0, ((int)(double.Parse(Textbox_VN_Offset.Text) * 1000 * 1000)), 300);
                sim.send_data(Registers.Addr.Voltage_Offset_1, ((int)(double.Parse(Textbox_VP_Offset.Text) * 1000 * 1000)), 300);
                sim.send_data(Registers.Addr.Voltage_Offset_2, ((int)(double.Parse(Textbox_VCh_Offset.Text) * 1000 * 1000)), 300);
                // Gains and the NC threshold are written only in debug mode, which matches their
                // boxes being read-only otherwise.
                if ((Application.Current.MainWindow as MainWindow).debugging_enabled)
                {
                    sim.send_data(Registers.Addr.Voltage_Gain_0, SIM.calc_percentto_SFP(double.Parse(Textbox_VN_Calib.Text) / 100), 300);
                    sim.send_data(Registers.Addr.Voltage_Gain_1, SIM.calc_percentto_SFP(double.Parse(Textbox_VP_Calib.Text) / 100), 300);
                    sim.send_data(Registers.Addr.Voltage_Gain_2, SIM.calc_percentto_SFP(double.Parse(Textbox_VCh_Calib.Text) / 100), 300);
                    sim.send_data(Registers.Addr.Voltage_ChNC_Threshold, ((int)(double.Parse(Textbox_VChNC_Threshold.Text) * 1000 * 1000)), 200);
                }

            }
            catch (Exception)
            {
                MessageBox.Show("Failed parsing or sending or verfying write", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            }
            // The connection is closed after both success and failure, since the catch does not
            // return.
            sim.close();
            return;
        }

        /// <summary>
        /// Reads every calibration register and shows it in human units. The maximum working
        /// voltage is requested first, but its reply bytes are converted only at the end.
        /// </summary>
        private void Button_Read_Click(object sender, RoutedEventArgs e)
        {

            SIM sim = new SIM();
            if (!sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                sim.close();
                Error_Window fwindow = new Error_Window(Error_Window.failtoconnect_string(Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                fwindow.ShowDialog();
                return;
            }
            sim.send_request((byte)(Registers.Addr.Maximum_Working_Voltage));
            var bytes = sim.get_reply((byte)(Registers.Addr.Maximum_Working_Voltage), 2);

            int waittime = 100; //ms
            System.Threading.Thread.Sleep(waittime);
            // Gains are shown as percentages rounded to 7 decimals. For example, a fraction of
            // 0.0123456789 shows as 1.2345679.
            Textbox_VN_Calib.Text = Math.Round(SIM.calc_SFP_topercent(sim.get_register(Registers.Addr.Voltage_Gain_0, waittime)) * 100, 7).ToString();
            Textbox_VP_Calib.Text = Math.Round(SIM.calc_SFP_topercent(sim.get_register(Registers.Addr.Voltage_Gain_1, waittime)) * 100, 7).ToString();
            Textbox_VCh_Calib.Text = Math.Round(SIM.calc_SFP_topercent(sim.get_register(Registers.Addr.Voltage_Gain_2, waittime)) * 100, 7).ToString();
            // Offsets are shown in volts, rounded to 7 decimals.
            Textbox_VN_Offset.Text = Math.Round(sim.get_register(Registers.Addr.Voltage_Offset_0, waittime) / 1000.0 / 1000, 7).ToString();
            Textbox_VP_Offset.Text = Math.Round(sim.get_register(Registers.Addr.Voltage_Offset_1, waittime) / 1000.0 / 1000, 7).ToString();
            Textbox_VCh_Offset.Text = Math.Round(sim.get_register(Registers.Addr.Voltage_Offset_2, waittime) / 1000.0 / 1000, 7).ToString();
            // The NC threshold is converted to volts but not rounded, unlike the other values.
            Textbox_VChNC_Threshold.Text = (sim.get_register(Registers.Addr.Voltage_ChNC_Threshold, waittime) / 1000.0 / 1000).ToString();
            UInt16 tempmax = 0;
            // Same high-byte-first decoding as in Read_calibration.
            tempmax = (UInt16)(bytes[0] << 8);
            tempmax += (UInt16)bytes[1];
            textbox_MaximumWorkingVoltage.Text = tempmax.ToString();
            sim.close();

        }




        /// <summary>
        /// Runs the offset calibration. It reads the current calibration over its own short
        /// connection, opens a new connection, logs the device identity and the old values, and
        /// then either checks the offsets (debug) or clears offsets and gains (normal). It then
        /// measures offsets through Calc_Offset and finally writes back the gains read at the
        /// start.
        /// </summary>
        private void Button_Calib_offset_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(calibmsg + "\n\nAll voltage inputs to the module (VX1, VX2, Chassis 1, Chassis 2) must be disconnected.", $"Calibration Time", MessageBoxButton.OK, MessageBoxImage.Information);
            Textbox_CalibrationLog.AppendText($"\n\n///////////////////////////////\n");
            Textbox_CalibrationLog.AppendText($"Connecting to SIM ... ");
            Textbox_CalibrationLog.ScrollToEnd();
            // The old values are read here, before any clearing, because they are needed later to
            // restore the gains.
            var calib_raw = Read_calibration(Properties.Settings.Default.CAN_dongle_ID, false);
            if (calib_raw == null)
            {
                Textbox_CalibrationLog.AppendText($"Failed reading calibration values.\n");
                return;
            }
            // Converted to human units only for the log lines below; the restore step uses
            // calib_raw.
            Calibration_Settings_Parsed calib = new Calibration_Settings_Parsed(calib_raw);
            SIM sim = new SIM();

            if (!sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                sim.close();
                Textbox_CalibrationLog.AppendText($"Fail\n");
                return;
            }
            else
            {
                Textbox_CalibrationLog.AppendText($"OK\n");
            }
            Textbox_CalibrationLog.AppendText($"Calibrating Offset ...\n");
            Textbox_CalibrationLog.AppendText("-------\n");
            Textbox_CalibrationLog.AppendText($"\tSerial Number: " + sim.read_serial_hexstr() + "\n");
            Textbox_CalibrationLog.AppendText($"\tFW Version: " + sim.read_firmware_version() + "\n");
            Textbox_CalibrationLog.AppendText($"\tOld Offset Calibration (Volts) -> Vn {calib.Offset_BatteryNeg}, Vp {calib.Offset_BatteryPos}, Vch {calib.Offset_Chassis}\n");
            Textbox_CalibrationLog.AppendText($"\tOld Gain Calibration (%) -> Vn {Math.Round(calib.Calib_BatteryNeg,7)}, Vp {Math.Round(calib.Calib_BatteryPos,7)}, Vch {Math.Round(calib.Calib_Chassis, 7)}\n");
            //update gui before sfp block writing commences, which misshandles windows apps
            Textbox_CalibrationLog.InvalidateVisual();
            // DoEvents processes pending window messages so that the appended log text is drawn
            // before the blocking steps that follow. The short sleep then pauses the UI thread
            // briefly.
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(100);

            var debugging_enabled = (Application.Current.MainWindow as MainWindow).debugging_enabled;
            if (debugging_enabled)
            {
                // In debug mode the existing offsets are not cleared. If any of the three is
                // non-zero, the user must confirm before the measurement goes ahead on top of it.
                if (sim.get_register(Registers.Addr.Voltage_Offset_0, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Offset_1, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Offset_2, 4) != 0)
                {
                    if (System.Windows.Forms.MessageBox.Show($"Found a non zero offset value, continue?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                    {
                        Textbox_CalibrationLog.AppendText($"Found a non zero offset value, user requested cancel.");
                        sim.close();
                        return;
                    }
                }
            }
            else
            {
                // In normal mode offsets and gains are set to zero, the device is reset, and all
                // six registers are read back. Continuing requires every value to read as zero.
                Textbox_CalibrationLog.AppendText($"\tWiping old offset and gain calibration values ... ");
                sim.send_data(Registers.Addr.Voltage_Offset_0, 0);
                sim.send_data(Registers.Addr.Voltage_Offset_1, 0);
                sim.send_data(Registers.Addr.Voltage_Offset_2, 0);
                sim.send_data(Registers.Addr.Voltage_Gain_0, 0);
                sim.send_data(Registers.Addr.Voltage_Gain_1, 0);
                sim.send_data(Registers.Addr.Voltage_Gain_2, 0);
                // The read-back comes after the reset and a 500 ms wait, so the check confirms
                // that the zeros are still there after a restart.
                sim.Reset();
                Thread.Sleep(500);
                if (sim.get_register(Registers.Addr.Voltage_Offset_0, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Offset_1, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Offset_2, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Gain_0, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Gain_1, 4) != 0 || sim.get_register(Registers.Addr.Voltage_Gain_2, 4) != 0)
                {
                    Textbox_CalibrationLog.AppendText($"FAIL\n\tFailed to verify wiping old offset and gain calibration values");
                    sim.close();
                    return;
                }
                Textbox_CalibrationLog.AppendText($"OK\n");
            }
            //update gui before sfp block writing commences, which misshandles windows apps
            Textbox_CalibrationLog.InvalidateVisual();
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(100);

            // Outside debug mode the checkbox is ignored and the applying path always runs.
            if (Checkbox_ApplyCalib.IsChecked == true || !debugging_enabled)
            {
                // Each Calc_Offset call resets the device and measures again. The second,
                // non-applying call therefore measures with the newly written offsets in place,
                // and its log lines show the offset that remains.
                Calibration.Calc_Offset(ref sim, ref Textbox_CalibrationLog, true); //apply excitation is on by default, so apply results
                Calibration.Calc_Offset(ref sim, ref Textbox_CalibrationLog, false);  //apply calibration
            }
            else
            {
                Calibration.Calc_Offset(ref sim, ref Textbox_CalibrationLog, false); //don't apply excitation is on by default, so don't apply results
            }


            Textbox_CalibrationLog.AppendText($"--- Done ---\n");
            Textbox_CalibrationLog.ScrollToEnd();
            //update gui before sfp block writing commences, which misshandles windows apps
            Textbox_CalibrationLog.InvalidateVisual();
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(100);
            // Writes back the gains captured before clearing. In debug mode they were never
            // cleared, so the same values are written again.
            Textbox_CalibrationLog.AppendText($"\tRe-applying old gain calibration values ... ");
            sim.send_data(Registers.Addr.Voltage_Gain_0, calib_raw.VN_Calib);
            sim.send_data(Registers.Addr.Voltage_Gain_1, calib_raw.VP_Calib);
            sim.send_data(Registers.Addr.Voltage_Gain_2, calib_raw.VCh_Calib);
            sim.Reset();
            Thread.Sleep(500);
            // After a reset, each restored gain must read back exactly equal to its saved integer.
            // Any difference ends the routine without the completion message.
            if (sim.get_register(Registers.Addr.Voltage_Gain_0, 4) != calib_raw.VN_Calib || sim.get_register(Registers.Addr.Voltage_Gain_1, 4) != calib_raw.VP_Calib || sim.get_register(Registers.Addr.Voltage_Gain_2, 4) != calib_raw.VCh_Calib)
            {
                Textbox_CalibrationLog.AppendText($"FAIL\n\tFailed to re-apply old gain calibration values");
                sim.close();
                return;
            }
            Textbox_CalibrationLog.AppendText($"OK\n");
            //update gui before sfp block writing commences, which misshandles windows apps
            Textbox_CalibrationLog.InvalidateVisual();
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(100);
            MessageBox.Show($"Completed Calibration!", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);
            sim.close();
        }

        /// <summary>
        /// Runs the Vx1/Vx2 gain calibration against an external reference voltage typed into the
        /// DMM box, which is used as the expected reading for both inputs.
        /// </summary>
        private void Button_Calib_vx1vx2_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(calibmsg, $"Calibration Time", MessageBoxButton.OK, MessageBoxImage.Information);
            Textbox_CalibrationLog.AppendText($"\n\n///////////////////////////////\n");
            Double testpoint = double.NaN;
            // Text that does not parse ends the routine before connecting, so no device state
            // changes.
            if (Double.TryParse(textbox_CalibrationDMMVoltage.Text, out testpoint) == false)
            {
                Textbox_CalibrationLog.AppendText($"Failed to parse expected voltage, exiting\n");
                return;
            }
            Textbox_CalibrationLog.AppendText($"Calibrating assuming external voltage is {testpoint} Volts.\n");
            Textbox_CalibrationLog.AppendText($"Connecting to SIM ... ");
            Textbox_CalibrationLog.ScrollToEnd();
            SIM sim = new SIM();

            if (!sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                sim.close();
                Textbox_CalibrationLog.AppendText($"Fail\n");
                return;
            }
            else
            {
                Textbox_CalibrationLog.AppendText($"OK\n");
            }
            // The wiring instructions are shown in a modal box after connecting, so the routine
            // waits until the user has dismissed it.
            System.Windows.Forms.MessageBox.Show("Short Chassis1 and Chassis 2 together, and Vx1 and Vx2 together. \nPut a voltage in between the two groups, with negative to " +
                                       "chassis and positive to the Vx1 and Vx2 pair.", "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            Textbox_CalibrationLog.AppendText($"Calibrating Vx1 Vx2 ... \n");
            Textbox_CalibrationLog.AppendText("-------\n");
            // With the checkbox set, the first call writes the gain corrections and the second
            // call measures again with them in place. Without it, one measurement is made and only
            // logged.
            if (Checkbox_ApplyCalib.IsChecked == true)
            {
                Calibration.Calc_Vx1_Vx2_Calibration(sim, ref Textbox_CalibrationLog, testpoint, true); //apply excitation is on by default, so apply results
                Calibration.Calc_Vx1_Vx2_Calibration(sim, ref Textbox_CalibrationLog, testpoint, false);  //apply calibration
            }
            else
            {
                Calibration.Calc_Vx1_Vx2_Calibration(sim, ref Textbox_CalibrationLog, testpoint, false); //don't apply excitation is on by default, so don't apply results
            }
     
            Textbox_CalibrationLog.AppendText($"--- Done ---\n");
            Textbox_CalibrationLog.ScrollToEnd();
            sim.close();
        }

        /// <summary>
        /// Runs the chassis gain calibration, which compares the chassis reading with the mean of
        /// the Vn and Vp readings under set excitation polarities.
        /// </summary>
        private void Button_Calib_Chassis_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(calibmsg, $"Calibration Time", MessageBoxButton.OK, MessageBoxImage.Information);
            Textbox_CalibrationLog.AppendText($"Connecting to SIM ... ");
            Textbox_CalibrationLog.ScrollToEnd();
            SIM sim = new SIM();

            if (!sim.initilize(Properties.Settings.Default.CAN_dongle_ID))
            {
                sim.close();
                Textbox_CalibrationLog.AppendText($"Fail\n");
                return;
            }
            else
            {
                Textbox_CalibrationLog.AppendText($"OK\n");
            }
            Textbox_CalibrationLog.AppendText($"Calibrating Chassis ... \n");
            Textbox_CalibrationLog.AppendText("-------\n");
            // As the arguments stand, the checked path runs three times: positive excitation with
            // the correction applied, then positive again without applying (the polarity parameter
            // defaults to true), then negative without applying. The unchecked path runs positive
            // then negative, both without applying.
            if (Checkbox_ApplyCalib.IsChecked == true)
            {
                Calibration.Calc_Chassis_Calibration(sim, ref Textbox_CalibrationLog, true, true); //apply excitation is on by default, so apply results
                Calibration.Calc_Chassis_Calibration(sim, ref Textbox_CalibrationLog, false); //not aplpy, flip excitation, record, and finally apply this flip   
                Calibration.Calc_Chassis_Calibration(sim, ref Textbox_CalibrationLog, false, false);  //apply calibration
            }
            else
            {
                Calibration.Calc_Chassis_Calibration(sim, ref Textbox_CalibrationLog, false, true); //don't apply excitation is on by default, so don't apply results
                Calibration.Calc_Chassis_Calibration(sim, ref Textbox_CalibrationLog, false, false); //flip excitaiton, so apply negative test
            }
     
            Textbox_CalibrationLog.AppendText($"--- Done ---\n");
            Textbox_CalibrationLog.ScrollToEnd();
            sim.close();
        }

        /// <summary>
        /// Measurement routines shared by the calibration buttons. Each routine resets the device,
        /// sets the excitation, waits, discards one reading per channel, averages a fixed number of
        /// one-second samples, logs means and standard deviations, and optionally writes
        /// corrections.
        /// </summary>
        private class Calibration
        {
            /// <summary>
            /// Wait in milliseconds after setting the excitation before sampling begins, which is
            /// 10 seconds.
            /// </summary>
            private static int waittoclearmillis = 10000;
            /// <summary>
            /// Number of samples taken per channel, one per second, so sampling takes about 20
            /// seconds on top of the waits.
            /// </summary>
            private static int averaging_seconds = 20;
            /// <summary>
            /// Values written to the Excitation_Control register: Off_Code by the offset and
            /// Vx1/Vx2 routines, and Positive_Code or Negative_Code by the chassis routine, chosen
            /// by its polarity flag.
            /// </summary>
            private static UInt32 Negative_Code = 0xDEADBE0F;
            private static UInt32 Off_Code = 0xDEADBE1F;
            private static UInt32 Positive_Code = 0xDEADBE2F;
            /// <summary>
            /// Measures the zero-input offsets of all three channels and, if apply is true, writes
            /// their negatives to the offset registers. The sim is passed by ref but is not
            /// replaced here.
            /// </summary>
            public static void Calc_Offset(ref SIM sim, ref System.Windows.Controls.RichTextBox textbox, bool apply)
            {
                // Timestamped sample lines are collected here and echoed to the console; they are
                // not shown in the textbox or returned.
                var log = new List<string>();
                log.Add($"Started: {DateTime.Now}");

                textbox.AppendText($"\t --- Calc_Offset\n");
                textbox.AppendText($"\tRestarting ...\n");
                textbox.ScrollToEnd();
                sim.Reset();
                Thread.Sleep(1000);

                textbox.AppendText($"\tSetting Excitation to off and clearing voltages ...\n");
                textbox.ScrollToEnd();
                sim.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(Off_Code), 200);
                Thread.Sleep(waittoclearmillis);
                // These first readings are discarded so that sampling starts after one read of
                // each channel.
                sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                sim.read_voltage(SIM.Voltage_Selection.Chassis);
                Thread.Sleep(1000);
                // The sample count is passed as milliseconds here, so this adds only a 20 ms pause
                // after the one-second sleep.
                Thread.Sleep(averaging_seconds);
                Console.WriteLine($"Starting cal ....");
                log.Add($"Vn (V), Vp (V), Vch (V)");
                Console.WriteLine($"{log.Last()}");
                List<double> vch = new List<double>();
                List<double> vp = new List<double>();
                List<double> vn = new List<double>();

                    // Unlike the other two routines, sampling here runs directly on the calling
                    // thread, one pass per second.
                    for (int i = 0; i < averaging_seconds; i++)
                    {
                        double valn = sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                        double valvp = sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                        double valvch = sim.read_voltage(SIM.Voltage_Selection.Chassis);
                        vn.Add(valn);
                        vp.Add(valvp);
                        vch.Add(valvch);
                        log.Add($"{vn.Last()}, {vp.Last()}, {vch.Last()}");
                        Console.WriteLine($"{log.Last()}");
                        Console.WriteLine($"i: {i}/{averaging_seconds} -> Avg: {vn.Average().ToString("N3")}, {vp.Average().ToString("N3")}, {vch.Average().ToString("N3")}");

                        Thread.Sleep(1000);
                    }
                // Average() would throw on an empty list, but the loop always adds
                // averaging_seconds samples.
                double avgvn = vn.Average();
                double avgvp = vp.Average();
                double avgvch = vch.Average();
                textbox.AppendText($"\tOffsets (Volts) -> Vn {avgvn.ToString("N3")}, Vp {avgvp.ToString("N3")}, Vch {avgvch.ToString("N3")}\n");
                // MathNet's StandardDeviation is the sample standard deviation of the readings. It
                // is logged to show noise and is not used in any correction.
                textbox.AppendText($"\tStDev   (Volts) -> Vn  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vn).ToString("N3")}, Vp  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vp).ToString("N3")}, Vch  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vch).ToString("N3")}\n");
                
                textbox.ScrollToEnd();
                //update gui before sfp block writing commences, which misshandles windows apps
                textbox.InvalidateVisual();
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);

                if (apply)
                {
                    textbox.AppendText($"\tApplying offsets ...\n");
                    //update gui before sfp block writing commences, which misshandles windows apps
                    textbox.InvalidateVisual();
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(100);
                    // The offset is the negated mean in register units. For example, a mean Vn of
                    // 0.012 V writes -12000, which Calibration_Settings_Parsed shows as -0.012 V.
                    // The int cast truncates toward zero.
                    sim.send_data(Registers.Addr.Voltage_Offset_0, ((int)(avgvn * 1000 * 1000 * -1)), 200);
                    sim.send_data(Registers.Addr.Voltage_Offset_1, ((int)(avgvp * 1000 * 1000 * -1)), 200);
                    sim.send_data(Registers.Addr.Voltage_Offset_2, ((int)(avgvch * 1000 * 1000 * -1)), 200);
                }
            }

            /// <summary>
            /// Measures Vn and Vp with the excitation off and works out the gain correction that
            /// would make each mean equal the expected voltage. It writes those corrections to gain
            /// registers 0 and 1 only when apply is true.
            /// </summary>
            public static void Calc_Vx1_Vx2_Calibration(SIM sim, ref System.Windows.Controls.RichTextBox textbox, double expected, bool apply)
            {
                textbox.AppendText($"\t --- Calc_Vx1_Vx2_Calibration\n");
                textbox.AppendText($"\tRestarting ...\n");
                sim.Reset();
                Thread.Sleep(1000);

                textbox.AppendText($"\tSetting Excitation to off and clearing voltages ...\n");
                textbox.ScrollToEnd();
                sim.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(Off_Code), 200);
                Thread.Sleep(waittoclearmillis);
                sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                Thread.Sleep(1500);
                textbox.ScrollToEnd();
                List<double> vp = new List<double>();
                List<double> vn = new List<double>();

                // Samples are taken on a pool thread but then waited on, so the UI thread still
                // blocks. The lists are filled only inside the task and read only after Wait
                // returns.
                Task.Run(() =>
                {
                    for (int i = 0; i < averaging_seconds; i++)
                    {
                        double valn = sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                        vn.Add(valn);
                        double valvp = sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                        vp.Add(valvp);
                        Thread.Sleep(1000);
                    }
                }).Wait();

                double avgvn = vn.Average();
                double avgvp = vp.Average();
                textbox.AppendText($"\tReadings (Volts) -> Vn {avgvn.ToString("N3")}, Vp {avgvp.ToString("N3")}\n");
                textbox.AppendText($"\tStDev   (Volts) -> Vn  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vn).ToString("N3")}, Vp  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vp).ToString("N3")}\n");
                
                textbox.ScrollToEnd();
                // The correction is a fraction of the reading. With expected 100 V and a mean of
                // 99 V, the correction is 100/99 - 1 ≈ 0.010101, logged as 1.010%, and the error
                // is 99/100 - 1 = -0.01, logged as -1.000%.
                double corvn = calc_correction(avgvn, expected);
                double errvn = calc_error(avgvn, expected);
                double corvp = calc_correction(avgvp, expected);
                double errvp = calc_error(avgvp, expected);
                textbox.AppendText($"\tErrors (%) -> Vn {(errvn * 100).ToString("N3")}, Vp {(errvp * 100).ToString("N3")}\n");
                textbox.AppendText($"\tCorrections (%) -> Vn {(corvn * 100).ToString("N3")}, Vp {(corvp * 100).ToString("N3")}\n");
                textbox.ScrollToEnd();
                if (apply)
                {
                    textbox.AppendText($"\tApplying Corrections (%) -> Vn {(corvn * 100).ToString("N3")}, Vp {(corvp * 100).ToString("N3")}\n");
                    // The fraction is passed straight to calc_percentto_SFP, which matches the Raw
                    // constructor dividing percentages by 100 before the same call.
                    sim.send_data(Registers.Addr.Voltage_Gain_0, SIM.calc_percentto_SFP(corvn), 200);
                    sim.send_data(Registers.Addr.Voltage_Gain_1, SIM.calc_percentto_SFP(corvp), 200);
                }
            }
            /// <summary>
            /// Sets positive or negative excitation, samples all three channels, and uses the mean
            /// of the Vn and Vp averages as the expected chassis voltage. It writes the chassis
            /// gain correction to gain register 2 only when apply is true.
            /// </summary>
            public static void Calc_Chassis_Calibration(SIM sim, ref System.Windows.Controls.RichTextBox textbox, bool apply, bool excitation_polarity_pos = true)
            {
                textbox.AppendText($"\t --- Calc_Chassis_Calibration\n");
                textbox.AppendText($"\tRestarting ...\n");
                sim.Reset();
                Thread.Sleep(1000);

                textbox.AppendText($"\tSetting Excitation to " + (excitation_polarity_pos ? "Positive" : "Negative") + " and clearing voltages ...\n");
                textbox.ScrollToEnd();
                // The polarity flag chooses which excitation value is sent. The log line above
                // reports the same choice.
                sim.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(excitation_polarity_pos ? Positive_Code : Negative_Code), 200);
                Thread.Sleep(waittoclearmillis);
                sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                sim.read_voltage(SIM.Voltage_Selection.Chassis);
                Thread.Sleep(1500);
                textbox.ScrollToEnd();
                List<double> vch = new List<double>();
                List<double> vp = new List<double>();
                List<double> vn = new List<double>();

                Task.Run(() =>
                {
                    for (int i = 0; i < averaging_seconds; i++)
                    {
                        double valn = sim.read_voltage(SIM.Voltage_Selection.VoltNegative);
                        vn.Add(valn);
                        double valvp = sim.read_voltage(SIM.Voltage_Selection.VoltPositive);
                        vp.Add(valvp);
                        double valvch = sim.read_voltage(SIM.Voltage_Selection.Chassis);
                        vch.Add(valvch);

                        Thread.Sleep(1000);
                    }
                }).Wait();

                double avgvn = vn.Average();
                double avgvp = vp.Average();
                double avgvch = vch.Average();
                textbox.AppendText($"\tReadings (Volts) -> Vn {avgvn.ToString("N3")}, Vp {avgvp.ToString("N3")}, Vch {avgvch.ToString("N3")}\n");
                textbox.AppendText($"\tStDev    (Volts) -> Vn  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vn).ToString("N3")}, Vp  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vp).ToString("N3")}, Vch  {MathNet.Numerics.Statistics.Statistics.StandardDeviation(vch).ToString("N3")}\n");
               
                textbox.ScrollToEnd();
                // For example, Vn 10.0 V and Vp 10.2 V give an expected 10.1 V. A chassis mean of
                // 10.0 V then gives a correction of 10.1/10.0 - 1 = 0.01 (1%).
                double corvch = calc_correction(avgvch, (avgvn + avgvp) / 2);
                double errvch = calc_error(avgvch, (avgvn + avgvp) / 2);
                textbox.AppendText($"\tErrors (%) -> Vch {(errvch * 100).ToString("N3")}\n");
                textbox.AppendText($"\tCorrections (%) -> Vch {(corvch * 100).ToString("N3")}, \n");
                textbox.ScrollToEnd();
                if (apply)
                {
                    textbox.AppendText($"\tApplying Corrections (%) -> Vch {(corvch * 100).ToString("N3")}\n");
                    sim.send_data(Registers.Addr.Voltage_Gain_2, SIM.calc_percentto_SFP(corvch), 200);
                }
            }


            /// <summary>
            /// Relative error of a reading, as a fraction: 99 against 100 gives -0.01. An expected
            /// value of 0 gives an infinite or NaN result in double arithmetic.
            /// </summary>
            public static double calc_error(double got, double expected)
            {
                return (got / expected) - 1;
            }
            /// <summary>
            /// Fraction by which a reading must be scaled to reach the expected value, so that got
            /// × (1 + correction) = expected. A reading of 0 gives an infinite or NaN result.
            /// </summary>
            public static double calc_correction(double got, double expected)
            {
                return (expected / got) - 1;
            }
        }

        /// <summary>
        /// Fills the boxes with default values and sends nothing; they reach the device only
        /// through Button_Write_Click. That means 0% gain correction, 0 V offsets, a 500 maximum
        /// and a 6.0 V NC threshold.
        /// </summary>
        private void Button_Calib_zero_Click(object sender, RoutedEventArgs e)
        {

            Textbox_VP_Calib.Text = "0";
            Textbox_VP_Offset.Text = "0";

            Textbox_VN_Calib.Text = "0";
            Textbox_VN_Offset.Text = "0";

            Textbox_VCh_Calib.Text = "0";
            Textbox_VCh_Offset.Text = "0";

            textbox_MaximumWorkingVoltage.Text = "500";
            Textbox_VChNC_Threshold.Text = "6.0";
        }


        /// <summary>
        /// Saves the current box contents as parsed-form JSON, in percentages and volts. If any box
        /// does not parse, double.Parse throws before the save dialog opens.
        /// </summary>
        private void Button_SavetoFile_Click(object sender, RoutedEventArgs e)
        {


            new Calibration_Settings_Parsed
            {
                Calib_BatteryPos = double.Parse(Textbox_VP_Calib.Text),
                Offset_BatteryPos = double.Parse( Textbox_VP_Offset.Text),
                Calib_BatteryNeg = double.Parse(Textbox_VN_Calib.Text),
                Offset_BatteryNeg = double.Parse(Textbox_VN_Offset.Text),
                Calib_Chassis = double.Parse(Textbox_VCh_Calib.Text),
                Offset_Chassis = double.Parse(Textbox_VCh_Offset.Text),
                Battery_Max = double.Parse(textbox_MaximumWorkingVoltage.Text),
                NC_Threshold = double.Parse(Textbox_VChNC_Threshold.Text),
                
            }.savetofile();
        }

        /// <summary>
        /// Loads a parsed-form JSON file into the boxes without touching the device; Write must be
        /// pressed to send it. If a raw-form file is loaded, its member names do not match, so
        /// those fields stay at 0.
        /// </summary>
        private void Button_ReadFromFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            if (openFileDialog.ShowDialog() == false)
            {
                return;
            }
            Calibration_Settings_Parsed csp = JsonConvert.DeserializeObject<Calibration_Settings_Parsed>(File.ReadAllText(openFileDialog.FileName));
            Textbox_VP_Calib.Text = csp.Calib_BatteryPos.ToString();
            Textbox_VP_Offset.Text = csp.Offset_BatteryPos.ToString();

            Textbox_VN_Calib.Text = csp.Calib_BatteryNeg.ToString();
            Textbox_VN_Offset.Text = csp.Offset_BatteryNeg.ToString();

            Textbox_VCh_Calib.Text = csp.Calib_Chassis.ToString();
            Textbox_VCh_Offset.Text = csp.Offset_Chassis.ToString();

            textbox_MaximumWorkingVoltage.Text = csp.Battery_Max.ToString();
            Textbox_VChNC_Threshold.Text = csp.NC_Threshold.ToString();
        }

        /// <summary>
        /// Shows the calibration guide in a modal window. It reads Calibration_GUI.md relative to
        /// the current working directory, converts the Markdown to HTML with CommonMark, and
        /// displays it in a WebBrowser control.
        /// </summary>
        private void Button_Guide_Click(object sender, RoutedEventArgs e)
        {
            Window guide = new Window();
            System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser();
            var text = System.IO.File.ReadAllText("Calibration_GUI.md");
            var convertedText = CommonMarkConverter.Convert(text);
            browser.NavigateToString(convertedText);
            guide.Content = browser;
            guide.ShowDialog();
        }
    }
}
