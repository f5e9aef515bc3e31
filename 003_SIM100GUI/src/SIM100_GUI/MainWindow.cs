/*
 * Polls a connected measurement module on a WPF dispatcher timer and shows its isolation, leakage,
 * voltage and status readings in the main window. It can also feed a debug registers window, graph
 * windows and two row-based log files. The Start menu item opens the shared SIM connection, writes
 * the log column names and headers, runs one tick at once and then starts the timer. Each tick
 * reads the raw debug registers first, but only while that window is open, and then the compact
 * spare registers. Graphs, loggers and the debug window live in fields that the menu handlers
 * create and set to null, and the tick code checks each one before use. A reset requested while
 * polling goes through the static Reset_Flag and runs on the shared connection; the other one-off
 * commands open and close their own short-lived SIM connection.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using ElvoLio;
using FTD2XX_NET;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading;
using LiveCharts;


namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the most recent battery voltage readings, at most 100. The window sets DataContext
        /// to itself, so bindings in the markup can reach this property.
        /// </summary>
        public ChartValues<double> GraphValues { get; set; }
        StyledViewBinder styled_view = new StyledViewBinder();

        /// <summary>
        /// Each graph window field is null until its menu item opens it. The tick adds a point only
        /// to a graph that is not null.
        /// </summary>
        Graph graph_temperature;
        Graph graph_resistance;
        Graph graph_capacitance;
        /// <summary>
        /// One x counter is shared by all four voltage graphs and goes up on every point added.
        /// With all four open, graph 0 gets x = 0, 4, 8 and graph 1 gets 1, 5, 9. With only graphs
        /// 0 and 2 open, they get 0, 2, 4 and 1, 3, 5.
        /// </summary>
        int x_pos_voltage = 0;
        int x_pos_temperature = 0;
        int x_pos_resistance = 0;
        int x_pos_capacitance = 0;

        /// <summary>
        /// Non-null only while the debug registers menu item is checked. The tick reads the debug
        /// registers only then, and the logging handler creates the debug logger only then.
        /// </summary>
        NormalRegsWindow Window_normalregs;

        /// <summary>
        /// Indexed by the voltage graph menu item's Tag, from 0 to 3.
        /// </summary>
        Graph[] graph_voltages = new Graph[4]; 
        /// <summary>
        /// Both loggers are null while logging is off. Every write goes through ?. so a tick simply
        /// skips them.
        /// </summary>
        simple_logger loggerDebugRegisters;
        simple_logger loggerRegisters;

        /// <summary>
        /// Sets the timer interval and is written into each log header as the sample rate. The
        /// Start handler applies it again every time polling starts.
        /// </summary>
        int polling_rate_millis = 394;

        /// <summary>
        /// The connection used by polling, opened by Start and closed by Stop and by window
        /// closing. Several menu handlers declare a local SIM of the same name that hides this
        /// field, so they never touch the polling connection.
        /// </summary>
        SIM SFP = new SIM();

        /// <summary>
        /// Created in Window_Loaded but only started by the Start menu item. Other handlers read
        /// IsEnabled to tell whether polling is running. Ticks run on the UI thread, so every
        /// register read blocks the UI for its duration.
        /// </summary>
        DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Nonzero means a reset has been requested. The restart handler increments it, and the
        /// spare-register update reads it and sets it back to zero with Interlocked calls. Several
        /// clicks before one tick therefore still cause a single Reset.
        /// </summary>
        public static long Reset_Flag = 0;

        /// <summary>
        /// Time of the previous tick, so each tick can show the gap since the one before.
        /// </summary>
        DateTime prev_tick = DateTime.Now;

        public bool debugging_enabled = false;
    
        public MainWindow()
        {            
            InitializeComponent();
            // Started with --debug, the debug-only items, graphs and calibrations are shown.
            debugging_enabled = Environment.GetCommandLineArgs().Contains("--debug");

            // Created before DataContext is set to the window, so bindings on GraphValues find a
            // collection from the start.
            GraphValues = new ChartValues<double>();
            // Exceptions on non-UI threads end up here. The error is shown on the UI thread, where
            // windows can be made, and the application shuts down.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => Application.Current.Dispatcher.Invoke(() =>
            {
                Error_Window temp = new Error_Window("Program failed in an unexpected mannar.", "Unhandled Exception!", args);
                temp.ShowDialog();
                Application.Current.Shutdown();
            });
            // Exceptions on the UI thread land here, including any thrown out of the tick or click
            // handlers that do not catch. The error is shown modally and then the application
            // shuts down.
            Application.Current.DispatcherUnhandledException += (_, args) =>
            {
                Error_Window temp = new Error_Window("Program failed in an unexpected mannar.", "Unhandled Exception!", args);
                temp.ShowDialog();
                Application.Current.Shutdown();
            };


            // Raises the priority of the UI thread, which is the thread that runs every polling
            // tick.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;


            /// For future data like in LiveCharts!!!
            DataContext = this;   
        }

        /// <summary>
        /// Creates and configures the timer without starting it; polling only begins from the Start
        /// menu item. The window has to be loaded before the named menu items and labels can be
        /// hidden.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Debug_Logger.add("Main window loaded, initializing time sensitive components.", Debug_Logger.Entry.Severity.Log);

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, polling_rate_millis);
            // In debug mode the title is marked, and the window state is set to normal so the
            // separate diagnostic graph windows stay visible next to it.
            if (debugging_enabled)
            {
                this.Title += "                  ----> Development Version <----";

                // need to set to normal to view diagnostic graphs that are from the hardware.
                (sender as MainWindow).WindowState = WindowState.Normal;
            }

            // Hide things
            if (!debugging_enabled )
            { 
                // Without --debug, the menu items for raw registers, blink, uptime, excitation and
                // graphs are collapsed. That leaves their handlers reachable only in debug runs.
                this.menu_button_toggleSpareRegisters.Visibility = System.Windows.Visibility.Collapsed;
                this.menu_button_fastblink.Visibility = System.Windows.Visibility.Collapsed;
                this.menu_button_getuptime.Visibility = System.Windows.Visibility.Collapsed;
                this.menu_button_setExcitationNeg.Visibility = System.Windows.Visibility.Collapsed;
                this.menu_button_setExcitationPos.Visibility = System.Windows.Visibility.Collapsed;
                this.Menu_Item_Graphs.Visibility = System.Windows.Visibility.Collapsed;
            }
            if( !debugging_enabled )
            { 
                // The tick-gap and tick-duration labels are still written on every tick;
                // collapsing them only hides them.
                this.Label_Duration.Visibility = System.Windows.Visibility.Collapsed;
                this.Label_pasttick.Visibility = System.Windows.Visibility.Collapsed;
            }

        }
        /// <summary>
        /// Makes six spare-register reads on the shared connection, each a separate device access,
        /// and fills the compact view from them. It then appends one log row and finally performs
        /// any pending reset. The reset comes after the row, so the logged values are the ones read
        /// before the module resets. Row order matches the 23 column names set in the Start
        /// handler. The row takes several values back out of the text boxes with commas stripped,
        /// so "N0" group separators do not split columns.
        /// </summary>
        private void getandupdateRegisters(Spare_Compact_Registers v)
        {
            // Helper to just enable labels and color them
            Func<Label, bool, int> Label_IsReached = (Label l, bool en) =>
            {
                l.IsEnabled = en;
                l.Background = en ? Brushes.Red : Brushes.White;
                return 0;
            };

            // Helper function to update status bits
            Func<SIM.Spare_Read.Isolation_Status, int> update_black_labels = (SIM.Spare_Read.Isolation_Status s) =>
            {

                if (s.Hardware_Error)
                    v.textBlock_Hardware_Error.Text = "True";
                else
                    v.textBlock_Hardware_Error.Text = "False";

                if (s.NoNewEstimates)
                    v.textBlock_no_new_estimates.Text = "True";
                else
                    v.textBlock_no_new_estimates.Text = "False";

                if (s.High_Uncertainty)
                    v.textBlock_high_uncertainty.Text = "True";
                else
                    v.textBlock_high_uncertainty.Text = "False";

                if (s.High_Voltage_Battery)
                    v.textBlock_high_batt_voltage.Text = "True";
                else
                    v.textBlock_high_batt_voltage.Text = "False";

                if (s.Low_Voltage_Battery)
                    v.textBlock_low_batt_voltage.Text = "True";
                else
                    v.textBlock_low_batt_voltage.Text = "False";

                v.textBlock7_StatusBits.Text = s.Statebits.ToString(); 

                return 0;
            };


            // from the SPARE get the following:
            // electrical isolation resitance and the stored energy on the primary battery Addr.REG_Isolation_State
            // RleakPos, RleakNeg from Addr.REG_Isolation_Resistance
            // CleakPos, CleakNeg from Addr.REG_Isolation_Capacitances
            // Vbat and VbatMax from Addr.REG_Voltages_Battery 
            // justadded SIM100ErrorFlags.

          

            SIM.Spare_Read Isolation_State = SFP.read_spare(ElvoLio.Registers.Addr.REG_Isolation_State);
            // Measurement 1 goes to the energy box and measurement 0 to the ohms-per-volt box. The
            // log row uses the same pairing for their uncertainties.
            v.textbox_nano_joules.Text = Isolation_State.measurements[1].Value.ToString();
            v.textbox_ohms_volt.Text = Isolation_State.measurements[0].Value.ToString();


            SIM.Spare_Read Isolation_Resistance = SFP.read_spare(ElvoLio.Registers.Addr.REG_Isolation_Resistance);
            update_black_labels(Isolation_Resistance.isolation_status);
            // "N0" rounds to a whole number with group separators; in en-US, 1234567 becomes
            // "1,234,567". The _main box gets the unformatted value.
            v.textbox_RleakPos.Text = Isolation_Resistance.measurements[0].Value.ToString("N0");
            v.textbox_RleakPos_main.Text = Isolation_Resistance.measurements[0].Value.ToString();
            v.textbox_RleakPos_Uncertainty.Text = Isolation_Resistance.measurements[0].Uncertainty.ToString();
            v.textbox_RleakNeg.Text = Isolation_Resistance.measurements[1].Value.ToString("N0");
            v.textbox_RleakNeg_main.Text = Isolation_Resistance.measurements[1].Value.ToString();
            v.textbox_RleakNeg_Uncertainty.Text = Isolation_Resistance.measurements[1].Uncertainty.ToString();
            // A negative-side value of exactly 65535 is shown as "N/A". That text then also goes
            // into the log row in place of the number. Only the negative side is compared.
            if (Isolation_Resistance.measurements[1].Value == 65535)
            {
                v.textbox_RleakNeg.Text = "N/A";
                v.textbox_RleakNeg_main.Text = "N/A";
            }

            // Capacitance uses the default ToString with no grouping, so its text carries no
            // separators into the log.
            SIM.Spare_Read Isolation_Capacitance = SFP.read_spare(ElvoLio.Registers.Addr.REG_Isolation_Capacitances);
            v.textbox_CleakPos.Text = Isolation_Capacitance.measurements[0].Value.ToString();
            v.textbox_CleakPos_main.Text = Isolation_Capacitance.measurements[0].Value.ToString();
            v.textbox_CleakPos_Uncertainty.Text = Isolation_Capacitance.measurements[0].Uncertainty.ToString();
            v.textbox_CleakNeg.Text = Isolation_Capacitance.measurements[1].Value.ToString();
            v.textbox_CleakNeg_main.Text = Isolation_Capacitance.measurements[1].Value.ToString();
            v.textbox_CleakNeg_Uncertainty.Text = Isolation_Capacitance.measurements[1].Uncertainty.ToString();
            if (Isolation_Capacitance.measurements[1].Value == 65535)
            {
                v.textbox_CleakNeg.Text = "N/A";
                v.textbox_CleakNeg_main.Text = "N/A";
            }

            // Read only for the log row; none of its values are shown in the view.
            SIM.Spare_Read Voltages_PosNeg = SFP.read_spare(ElvoLio.Registers.Addr.REG_Voltages_PosNeg);

            SIM.Spare_Read Voltages_Battery = SFP.read_spare(ElvoLio.Registers.Addr.REG_Voltages_Battery);
            v.textbox_Vbat.Text = Voltages_Battery.measurements[0].Value.ToString();

            // Appends the newest battery voltage and drops the oldest one once the count passes
            // 100. The 101st reading removes index 0, so the count stays at 100.
            GraphValues.Add(Voltages_Battery.measurements[0].Value);
            if (GraphValues.Count > 100)
            {
                GraphValues.RemoveAt(0);
            }

            v.textbox_VbatMax.Text = Voltages_Battery.measurements[1].Value.ToString();
            // Only the element at index 1 of BitConverter.GetBytes of the first measurement's
            // value is used. Those bytes come in the machine's byte order. That one byte becomes
            // the error flags that are decoded next.
            byte sim100_err_flags = BitConverter.GetBytes(SFP.read_spare(ElvoLio.Registers.Addr.REG_SIM100_ErrorFlags).measurements[0].Value)[1];
            SIM.Spare_Isolation_Errors Isolation_Errors = new SIM.Spare_Isolation_Errors(sim100_err_flags);
            // Each decoded error bit is written to its text block as "True" or "False".
            if (Isolation_Errors.VxN_NC)
                v.textBlock_vbat_negative_nc.Text = "True";
            else
                v.textBlock_vbat_negative_nc.Text = "False";

            if (Isolation_Errors.VxP_NC)
                v.textBlock_vbat_positive_nc.Text = "True";
            else
                v.textBlock_vbat_positive_nc.Text = "False";

            if (Isolation_Errors.Chassis_NC)
                v.textBlock_chassis_nc.Text = "True";
            else
                v.textBlock_chassis_nc.Text = "False";

            if (Isolation_Errors.VxNP_Reversed)
                v.textBlock_vbat_reversed.Text = "True";
            else
                v.textBlock_vbat_reversed.Text = "False";

            if (Isolation_Errors.Chassis_Fail)
                v.textBlock_excitation_fail.Text = "True";
            else
                v.textBlock_excitation_fail.Text = "False";

            if (Isolation_Errors.Power_Fail)
                v.textBlock_power_fail.Text = "True";
            else
                v.textBlock_power_fail.Text = "False";


            /// logging
            loggerRegisters?.write_row(
                new string[] {
                        DateTime.Now.ToString("HH:mm:ss.fff"),
                        v.textbox_ohms_volt.Text.Replace(",", String.Empty),
                        Isolation_State.measurements[0].Uncertainty.ToString(),
                        v.textbox_nano_joules.Text.Replace(",", String.Empty),
                        Isolation_State.measurements[1].Uncertainty.ToString(),
                        v.textbox_RleakPos.Text.Replace(",", String.Empty),
                        v.textbox_RleakPos_Uncertainty.Text.Replace(",", String.Empty),
                        v.textbox_RleakNeg.Text.Replace(",", String.Empty),
                        v.textbox_RleakNeg_Uncertainty.Text.Replace(",", String.Empty),
                        v.textbox_CleakPos.Text.Replace(",", String.Empty),
                        v.textbox_CleakPos_Uncertainty.Text.Replace(",", String.Empty),
                        v.textbox_CleakNeg.Text.Replace(",", String.Empty),
                        v.textbox_CleakNeg_Uncertainty.Text.Replace(",", String.Empty),
                        Voltages_PosNeg.measurements[0].Value.ToString(),
                        Voltages_PosNeg.measurements[0].Uncertainty.ToString(),
                        Voltages_PosNeg.measurements[1].Value.ToString(),
                        Voltages_PosNeg.measurements[1].Uncertainty.ToString(),
                        v.textbox_Vbat.Text.Replace(",", String.Empty),
                        Voltages_Battery.measurements[0].Uncertainty.ToString(),
                        v.textbox_VbatMax.Text.Replace(",", String.Empty),
                        Voltages_Battery.measurements[1].Uncertainty.ToString(),
                        Isolation_Resistance.isolation_status.tohexstr(),
                        Isolation_Errors.tohexstr(),
                    }
            );

            // Checked with Interlocked because Reset_Flag is a static that may be written from
            // elsewhere. SFP.Reset runs on the same connection the tick just used, and the flag
            // goes back to zero afterwards.
            if (Interlocked.Read(ref Reset_Flag) != 0)
            {
                SFP.Reset(); // start up asynchronously.

                // reset flag;
                Interlocked.Exchange(ref Reset_Flag, 0);
            }
        }

        /// <summary>
        /// Reads four voltages, the temperature, twelve isolation values, the leak point and the
        /// calculation status. The reference values are read only when the view asks for them. It
        /// updates the graphs, the debug view and the debug log row, whose 26 entries match the
        /// column names set in the Start handler. This includes the Vref0, Vref1, Vleak, Vref2,
        /// Vref3 order at the end.
        /// </summary>
        private void getandupdateDebugRegisters(Normal_Registers v)
        {
           // data loading 
           double [] Voltages = { 
               Math.Round(SFP.read_voltage(0), 4), 
               Math.Round(SFP.read_voltage(1), 4), 
               Math.Round(SFP.read_voltage(2), 4), 
               Math.Round(SFP.read_voltage(3), 4)};
            // Voltages and temperature are rounded to four decimals before they are shown, graphed
            // and logged.
            double Temperature = Math.Round(SFP.read_temperature(), 4);

            // Each value and each uncertainty is a separate read_isolation call, pairing a
            // characteristic (resistance or capacitance) with one property.
            double Resistance_Leak_Negative = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Negative);
            double Resistance_Leak_Negative_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Negative_Uncertainty);
            double Resistance_Leak_Positive = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Positive);
            double Resistance_Leak_Positive_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Positive_Uncertainty);
            double Resistance_Leak_Parallel = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Parallel);
            double Resistance_Leak_Parallel_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Resistance, SIM.Isolation_Property.Parallel_Uncertainty);

            double Capacitance_Leak_Negative = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Negative);
            double Capacitance_Leak_Negative_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Negative_Uncertainty);
            double Capacitance_Leak_Positive = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Positive);
            double Capacitance_Leak_Positive_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Positive_Uncertainty);
            double Capacitance_Leak_Parallel = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Parallel);
            double Capacitance_Leak_Parallel_Uncertainty = SFP.read_isolation(SIM.Isolation_Characterstic.Capacitance, SIM.Isolation_Property.Parallel_Uncertainty);

            double Leakage_Location = SFP.get_register(ElvoLio.Registers.Addr.REG_Resistance_Effective_Leak_Point, 4);

            

            
            // These stay at 0.0 unless the view's Update_vleak_zref_flag is set. In that case
            // zeros are displayed and logged.
            Double[] ZRefs = { 0.0, 0.0, 0.0, 0.0};
            Double Vleak = 0.0;
            if (v.Update_vleak_zref_flag )
            {
                // The raw register is divided by 1000 twice and rounded to six decimals, so
                // 2500000 becomes 2.5.
                ZRefs[0] = Math.Round(SFP.get_register(ElvoLio.Registers.Addr.REG_Zref0, 4)/1000.0 / 1000.0, 6); // Mega units from register
                ZRefs[1] = Math.Round(SFP.get_register(ElvoLio.Registers.Addr.REG_Zref1, 4)/1000.0 / 1000.0, 6);
                ZRefs[2] = Math.Round(SFP.get_register(ElvoLio.Registers.Addr.REG_Zref2, 4)/1000.0 / 1000.0, 6);
                ZRefs[3] = Math.Round(SFP.get_register(ElvoLio.Registers.Addr.REG_Zref3, 4)/1000.0 / 1000.0, 6);
                Vleak = Math.Round(SFP.get_register(ElvoLio.Registers.Addr.REG_Vleak, 4)/1000.0/1000.0, 6);
            }
            v.textbox_zref0.Text = ZRefs[0].ToString();
            v.textbox_zref1.Text = ZRefs[1].ToString();
            v.textbox_zref2.Text = ZRefs[2].ToString();
            v.textbox_zref3.Text = ZRefs[3].ToString();
            v.textbox_vleak.Text = Vleak.ToString();

            // Helper to just enable labels and color them
            Func<Label, bool, int> Label_IsReached = (Label l, bool en) =>
            {
                // The logic is the opposite of the helper in the spare update. A true argument
                // leaves the label white and disabled; false makes it red and enabled.
                l.IsEnabled = !en;
                l.Background = en ? Brushes.White : Brushes.Red;
                return 0;
            };


            // Each label is passed "bit clear", so a set bit turns its label red. With Flags =
            // 0x00000009, bits 0 and 3 are set, so the battery-negative-connection and shorted
            // labels turn red. The 1u keeps the bit-31 mask an unsigned 0x80000000.
            uint Flags = (uint)SFP.get_register(ElvoLio.Registers.Addr.REG_Insulation_Calculation_Status, 4);
            Label_IsReached(v.Label_VbatNegConn,                (Flags & (1 << 0)) == 0);
            Label_IsReached(v.Label_VbatPosConn,                (Flags & (1 << 1)) == 0);
            Label_IsReached(v.Label_VChassisConn,               (Flags & (1 << 2)) == 0);
            Label_IsReached(v.Label_Shorted,                    (Flags & (1 << 3)) == 0);
            Label_IsReached(v.Label_burn_in,                    (Flags & (1 << 5)) == 0);
            Label_IsReached(v.Label_RParr_Uncertainty,          (Flags & (1 << 6)) == 0);
            Label_IsReached(v.Label_Use_Parallel,               (Flags & (1 << 7)) == 0);
            Label_IsReached(v.Label_Use_Short,                  (Flags & (1 << 8)) == 0);
            Label_IsReached(v.Label_Data_Invalid,               (Flags & (1 << 30)) == 0);
            Label_IsReached(v.Label_Critical_Fault,             (Flags & (1u << 31)) == 0);
            

            // Now to update the graphs. 'x_pos' variables are used so that the graphs can have x data that follows
            // the graph as it is being filled.
            if (graph_voltages[0] != null)
                graph_voltages[0].add(x_val: x_pos_voltage++, y_val: Voltages[0]);
            // Every voltage graph that is open takes the next value of the shared x counter.
            if (graph_voltages[1] != null)
                graph_voltages[1].add(x_val: x_pos_voltage++, y_val: Voltages[1]);
            if (graph_voltages[2] != null)
                graph_voltages[2].add(x_val: x_pos_voltage++, y_val: Voltages[2]);
            if (graph_voltages[3] != null)
                graph_voltages[3].add(x_val: x_pos_voltage++, y_val: Voltages[3]);

            // Temperature, resistance and capacitance each keep their own x counter.
            if (graph_temperature != null)
                graph_temperature.add(x_val: x_pos_temperature++, y_val: Temperature);

            if (graph_resistance != null)
                graph_resistance.add(x_val: x_pos_resistance++, y_val: Resistance_Leak_Parallel);

            if (graph_capacitance != null)
                graph_capacitance.add(x_val: x_pos_capacitance++, y_val: Capacitance_Leak_Parallel);

            // update debug UI
            v.textbox_voltage0.Text = Voltages[0].ToString();
            // Voltage 3 has no text box here, but it is still graphed and logged.
            v.textbox_voltage1.Text = Voltages[1].ToString();
            v.textbox_voltage2.Text = Voltages[2].ToString();
            v.textbox_Temperature.Text = Temperature.ToString();

            // Resistance values and their uncertainties are shown as whole numbers with group
            // separators; the uncertainties also get a " %" suffix.
            v.textbox_RleakNeg.Text = Resistance_Leak_Negative.ToString("N0");
            v.textbox_RleakNeg_Uncertainty.Text = Resistance_Leak_Negative_Uncertainty.ToString("N0")+" %";
            v.textbox_RleakPos.Text = Resistance_Leak_Positive.ToString("N0");
            v.textbox_RleakPos_Uncertainty.Text = Resistance_Leak_Positive_Uncertainty.ToString("N0") + " %";
            v.textbox_RleakPar.Text = Resistance_Leak_Parallel.ToString("N0");
            v.textbox_RleakPar_Uncertainty.Text = Resistance_Leak_Parallel_Uncertainty.ToString("N0") + " %";

            // Only the parallel capacitance is displayed. The negative and positive capacitances
            // appear only in the log row.
            v.textbox_CleakPar.Text = Capacitance_Leak_Parallel.ToString();
            v.textbox_CleakPar_Uncertainty.Text = Capacitance_Leak_Parallel_Uncertainty.ToString() + " %";
            v.textbox_Leakage_Location.Text = Leakage_Location.ToString() + " %";

            // Logging, with a decimal point in every culture so that no decimal comma adds a column
            loggerDebugRegisters?.write_row(
                new string[] {
                        DateTime.Now.ToString("HH:mm:ss.fff"),
                        Resistance_Leak_Negative.ToString(CultureInfo.InvariantCulture),
                        Resistance_Leak_Negative_Uncertainty.ToString(CultureInfo.InvariantCulture),
                        Resistance_Leak_Positive.ToString(CultureInfo.InvariantCulture),
                        Resistance_Leak_Positive_Uncertainty.ToString(CultureInfo.InvariantCulture),
                        Resistance_Leak_Parallel.ToString(CultureInfo.InvariantCulture),
                        Resistance_Leak_Parallel_Uncertainty.ToString(CultureInfo.InvariantCulture),

                        Capacitance_Leak_Negative.ToString(CultureInfo.InvariantCulture),
                        Capacitance_Leak_Negative_Uncertainty.ToString(CultureInfo.InvariantCulture),
                        Capacitance_Leak_Positive.ToString(CultureInfo.InvariantCulture),
                        Capacitance_Leak_Positive_Uncertainty.ToString(CultureInfo.InvariantCulture),
                        Capacitance_Leak_Parallel.ToString(CultureInfo.InvariantCulture),
                        Capacitance_Leak_Parallel_Uncertainty.ToString(CultureInfo.InvariantCulture),

                        Leakage_Location.ToString(CultureInfo.InvariantCulture),

                        Voltages[0].ToString(CultureInfo.InvariantCulture),
                        Voltages[1].ToString(CultureInfo.InvariantCulture),
                        Voltages[2].ToString(CultureInfo.InvariantCulture),
                        Voltages[3].ToString(CultureInfo.InvariantCulture),

                        Temperature.ToString(CultureInfo.InvariantCulture),

                        "0x"+Flags.ToString("X8"),
                        SFP.FTDI_read_CTS_Status().ToString(),

                        ZRefs[0].ToString(CultureInfo.InvariantCulture),
                        ZRefs[1].ToString(CultureInfo.InvariantCulture),
                        Vleak.ToString(CultureInfo.InvariantCulture),
                        ZRefs[2].ToString(CultureInfo.InvariantCulture),
                        ZRefs[3].ToString(CultureInfo.InvariantCulture)
                    }
                );
        }

      



        /// <summary>
        /// Also called directly with null arguments from the Start handler, so it must not rely on
        /// sender or e. The debug registers are read before the spare registers on each tick.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            
            DateTime current_tick = DateTime.Now;
            TimeSpan delta = current_tick - prev_tick;
            // The label's Tag holds a template with '#', which is replaced by the gap in whole
            // milliseconds. With a Tag of "Tick: # ms" and a gap of 394.6 ms, the label shows
            // "Tick: 395 ms".
            this.Label_pasttick.Content = (this.Label_pasttick.Tag as string).Replace("#", Math.Round(delta.TotalMilliseconds,0).ToString()).ToString();
            prev_tick = current_tick;

            
            if( this.Window_normalregs != null)
            { 
                getandupdateDebugRegisters(this.Window_normalregs.C_normalregs);
            }

            // Runs on every tick whether or not the debug window is open.
            getandupdateRegisters(this.SpareCompactRegs);


            // The whole duration of this tick's work, in ms.
            this.Label_Duration.Content = (this.Label_Duration.Tag as string).Replace("#", Math.Round((DateTime.Now -current_tick).TotalMilliseconds,0).ToString());
        }
        
        
        
        /// <summary>
        /// In debug runs the settings window is modeless, and the main window stays usable beside
        /// it. Otherwise it is modal. The menu item itself is disabled while polling.
        /// </summary>
        private void menu_button_settings_Click(object sender, RoutedEventArgs e)
        {
            Settings settingsWindow = new Settings();
            if (debugging_enabled)
                settingsWindow.Show();
            else
                settingsWindow.ShowDialog();
        }

        private void menu_button_about_Click(object sender, RoutedEventArgs e)
        {
            About aboutWindow = new About();
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Close raises Window_Closing, which ends the whole process.
        /// </summary>
        private void menu_button_close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes the shared connection and ignores any error from it, then closes the graph
        /// windows and loggers. Environment.Exit(0) comes last because it ends the process at once,
        /// along with any other windows still open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                SFP.close();
            }
            catch(Exception)
            { }
            


            graph_capacitance?.Close();
            graph_resistance?.Close();
            graph_temperature?.Close();
            graph_voltages[0]?.Close();
            graph_voltages[1]?.Close();
            graph_voltages[2]?.Close();
            graph_voltages[3]?.Close();

            loggerDebugRegisters?.close();
            loggerRegisters?.close();

      
            Environment.Exit(0); // ensure we kill everything.
        }

        private void menu_button_voltage_graph_Click(object sender, RoutedEventArgs even)
        {
            // The menu item's Tag must parse to 0 through 3. The number picks both the array slot
            // and the graph title.
            uint i = uint.Parse((sender as MenuItem).Tag as string);

            (sender as MenuItem).IsEnabled = false;
            string suffix_name = String.Empty;

            // Each line keeps the previous title unless i matches its own index, so exactly one
            // title applies for 0 to 3.
            suffix_name = i == 0 ? "Battery Voltage Negative" : suffix_name;
            suffix_name = i == 1 ? "Battery Voltage Positive" : suffix_name;
            suffix_name = i == 2 ? "Chassis Voltage" : suffix_name;
            suffix_name = i == 3 ? "Power Supply Voltage" : suffix_name;
            graph_voltages[i] = new Graph(suffix_name + " vs Time", "Volts (V)");


            // The item stays disabled while its graph is open and is enabled again when that graph
            // window closes. The lambda captures the clicked item.
            graph_voltages[i].Closed += (object s, EventArgs e) => {
                (sender as MenuItem).IsEnabled = true;
            };
            graph_voltages[i].Show();

        }

        private void menu_button_temperature_graph_Click(object sender, RoutedEventArgs even)
        {
            
            (sender as MenuItem).IsEnabled = false;
            // Same pattern as the voltage graphs: the item is disabled until this graph window is
            // closed.
            graph_temperature = new Graph("Temperature vs Time", "Temperature (C)");
            
            graph_temperature.Closed += (object s, EventArgs e) => {
                (sender as MenuItem).IsEnabled = true;
            };
            graph_temperature.Show();
        }

        /// <summary>
        /// Only creates or drops the loggers. Column names and headers are written when polling
        /// starts, and the menu item is disabled during polling. The debug logger is made only when
        /// the debug window is open in a debug run, so its out flag otherwise stays false.
        /// </summary>
        private void menu_button_enable_logging_Click(object sender, RoutedEventArgs e)
        {
            if (menu_button_enable_logging.IsChecked == true)
            {
                bool error = false;
                bool error_debug = false;
                try
                {
                    if (Window_normalregs != null && debugging_enabled)
                        loggerDebugRegisters = new simple_logger(out error_debug, "Debug");

                    loggerRegisters = new simple_logger(out error, "");
                }
                catch (Exception exp)
                {
                    // If the regular logger's constructor throws after the debug logger was made,
                    // the debug logger is closed. The checkbox is cleared so the UI matches the
                    // null loggers.
                    menu_button_enable_logging.IsChecked = false;
                    loggerDebugRegisters?.close();
                    loggerDebugRegisters = null;
                    loggerRegisters = null;
                    Error_Window temp = new Error_Window("Failed to create logging file!\n" + exp, "Error");
                    temp.ShowDialog();
                    return;
                }

                // Either out flag reports a failure without an exception. Both loggers are closed
                // and dropped, and the checkbox is reset.
                if (error || error_debug)
                {
                    loggerDebugRegisters?.close();
                    loggerDebugRegisters = null;
                    loggerRegisters?.close();
                    loggerRegisters = null;
                    menu_button_enable_logging.IsChecked = false;
                    return;
                }
            }
            else
            {
                // Unchecking closes both loggers and sets them to null, so later ticks write
                // nothing.
                loggerDebugRegisters?.close();
                loggerDebugRegisters = null;


                loggerRegisters?.close();
                loggerRegisters = null;
            }
        }

        private void menu_button_resistance_graph_Click(object sender, RoutedEventArgs even)
        {
            (sender as MenuItem).IsEnabled = false;
            graph_resistance = new Graph("Resistance vs Time", "Resistance (Ohms)");

            graph_resistance.Closed += (object s, EventArgs e) => {
                (sender as MenuItem).IsEnabled = true;
            };
            graph_resistance.Show();
        }

        private void menu_button_capacitance_graph_Click(object sender, RoutedEventArgs even)
        {
            (sender as MenuItem).IsEnabled = false;
            graph_capacitance = new Graph("Capacitance vs Time", "Capacitance (uF)");

            graph_capacitance.Closed += (object s, EventArgs e) => {
                (sender as MenuItem).IsEnabled = true;
            };
            graph_capacitance.Show();
        }

        /// <summary>
        /// The checked state decides whether the debug registers window exists. Unchecking closes
        /// it and clears the field, so ticks stop reading debug registers.
        /// </summary>
        private void menu_button_toggleSpareRegisters_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem).IsChecked == true)
            {
                Window_normalregs = new NormalRegsWindow();
                Window_normalregs.Show();
            }
            else
            {
                Window_normalregs?.Close();
                Window_normalregs = null;
            }
        }

        /// <summary>
        /// Uses its own local connection, opened and closed within the handler, not the polling
        /// one. The fixed 32-bit value goes to address 0xC1 as BitConverter bytes, with 500 as the
        /// send_data argument. A failed connect shows an error window and returns.
        /// </summary>
        private void menu_button_fastblink_Click(object sender, RoutedEventArgs e)
        {
            SIM SFP = new SIM();
            if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
            {
                SFP.close();

                Error_Window temp = new Error_Window(Error_Window.failtoconnect_string(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                temp.ShowDialog();
                return;
            }

            var hexparts = SFP.read_serial_hexstr().ToList().Select((x, i) => new { i, x });

            try
            {
                // A failed send shows a message box, and the local connection is still closed
                // afterwards.
                SFP.send_data(0xC1, BitConverter.GetBytes(0xDEADBE0F), 500);
            }
            catch (Exception)
            {
                MessageBox.Show("Failed parsing or sending or verfying write.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            SFP.close();
        }

        /// <summary>
        /// Opens a local connection, sends the fixed value plus 16 to address 0xC1 and reads a
        /// 4-byte reply from the same address. If the exchange throws, the uptime box still appears
        /// with the initial 1 ms, so every field reads 0.
        /// </summary>
        private void menu_button_getuptime_Click(object sender, RoutedEventArgs e)
        {
            SIM SFP = new SIM();
            if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
            {
                SFP.close();

                Error_Window temp = new Error_Window(Error_Window.failtoconnect_string(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                temp.ShowDialog();
                return;
            }

            TimeSpan uptime = TimeSpan.FromMilliseconds(1);
            try
            {
                // essentially getting a modified register
                SFP.send_data(0xC1, BitConverter.GetBytes(0xDEADBE0F + 16), 500);
                byte [] reply = SFP.get_reply(0xC1, 4);
                // The reply is big-endian, with reply[0] as the most significant byte, and counts
                // units of 100 ms. The bytes 00 00 03 E8 give 1000, which is 100000 ms, or 1
                // minute 40 seconds. The uint cast keeps a top byte of 0x80 or more from making
                // the value negative.
                uptime = TimeSpan.FromMilliseconds(((uint)((reply[0] << 24) | (reply[1] << 16) | (reply[2] << 8) | reply[3]))*100.0);
            }
            catch (Exception)
            {
                MessageBox.Show("Failed parsing or sending or verfying write", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            MessageBox.Show(String.Format("Uptime: \n\t{0} days\n\t{1} Hours\n\t{2} Minutes\n\t{3} Seconds", uptime.Days, uptime.Hours, uptime.Minutes, uptime.Seconds), "Uptime", MessageBoxButton.OK, MessageBoxImage.Information);

            SFP.close();
        }

        /// <summary>
        /// The menu item's Tag picks the value: "Negative", "Off" and "Positive" add 0, 16 and 32
        /// to the fixed value written to Excitation_Control. Any other tag sends nothing and only
        /// closes the local connection.
        /// </summary>
        private void menu_button_setExcitation_Click(object sender, RoutedEventArgs e)
        {
            SIM SFP = new SIM();
            if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
            {
                SFP.close();

                Error_Window temp = new Error_Window(Error_Window.failtoconnect_string(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                temp.ShowDialog();
                return;
            }

            string tag = (sender as MenuItem).Tag as string;
            try
            {
                if (tag == "Negative")
                {
                    SFP.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(0xDEADBE0F + 0), 200);
                }
                else if (tag == "Off")
                {
                    SFP.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(0xDEADBE0F + 16), 200);
                }
                else if (tag == "Positive")
                {
                    SFP.send_data((byte)Registers.Addr.Excitation_Control, BitConverter.GetBytes(0xDEADBE0F + 32), 200);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Failed parsing or sending or verfying write.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            SFP.close();
        }

        private void menu_button_restart_Click(object sender, RoutedEventArgs e)
        {
            // While polling, only the flag is raised, and the next tick resets on the shared
            // connection. With polling stopped, a local connection is opened just for the reset.
            if (dispatcherTimer.IsEnabled)
            {
                Interlocked.Increment(ref Reset_Flag);                
            }
            else
            {

                SIM SFP = new SIM();
                if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
                {
                    SFP.close();

                    Error_Window temp = new Error_Window(Error_Window.failtoconnect_string(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                    temp.ShowDialog();
                    return;
                }

                SFP.Reset();

                SFP.close();
            }

        }
        /// <summary>
        /// The four page handlers each show one page of the compact view and hide the other three,
        /// then set the page title.
        /// </summary>
        private void menu_button_main_view_Click(object sender, RoutedEventArgs e)
        {
            this.SpareCompactRegs.main_page_grid.Visibility = System.Windows.Visibility.Visible;
            this.SpareCompactRegs.status_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.hw_errors_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.sw_update_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.textBlock_page_title.Text = "";
        }

        private void menu_button_status_view_Click(object sender, RoutedEventArgs e)
        {
            this.SpareCompactRegs.main_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.status_page_grid.Visibility = System.Windows.Visibility.Visible;
            this.SpareCompactRegs.hw_errors_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.sw_update_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.textBlock_page_title.Text = "Status";
        }

        private void menu_button_hw_errors_view_Click(object sender, RoutedEventArgs e)
        {
            this.SpareCompactRegs.main_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.status_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.hw_errors_page.Visibility = System.Windows.Visibility.Visible;
            this.SpareCompactRegs.sw_update_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.textBlock_page_title.Text = "HW Errors";
        }

        /// <summary>
        /// Besides switching pages, this fills the serial number, part name and firmware version.
        /// While the shared connection is open it reads over that connection. Otherwise it opens
        /// the shared field temporarily and closes it again. A failed connect returns without an
        /// error window.
        /// </summary>
        private void menu_button_sw_update_view_Click(object sender, RoutedEventArgs e)
        {
            this.SpareCompactRegs.main_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.status_page_grid.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.hw_errors_page.Visibility = System.Windows.Visibility.Hidden;
            this.SpareCompactRegs.sw_update_page.Visibility = System.Windows.Visibility.Visible;
            this.SpareCompactRegs.textBlock_page_title.Text = "FW Update";

            try
            {
                if (SFP.is_open())
                {
                    this.SpareCompactRegs.textBlock_serial_number.Text = SFP.read_serial_hexstr();
                    this.SpareCompactRegs.textBlock_part_number.Text = SFP.read_partname();
                    this.SpareCompactRegs.textBlock_firmware_version.Text=SFP.read_firmware_version();
                }        
                else
                {
                    if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
                    {
                        SFP.close();
                        return;
                    }

                    this.SpareCompactRegs.textBlock_serial_number.Text = SFP.read_serial_hexstr();
                    this.SpareCompactRegs.textBlock_part_number.Text = SFP.read_partname();
                    this.SpareCompactRegs.textBlock_firmware_version.Text = SFP.read_firmware_version();
                    SFP.close(); 
                }

            }
            catch (Exception exp)
            {
                // With polling stopped, the connection was opened here and is closed again.
                if (!dispatcherTimer.IsEnabled)
                    SFP.close();
                // The exception text is appended to the message so the failing read can be
                // identified.
                Error_Window temp = new Error_Window("Failed to read the module's serial number, part name or firmware version!\n" + exp, "Error");
                temp.ShowDialog();
            }
        }

        /// <summary>
        /// Toggles polling. Stop halts the timer before closing the connection, so no tick runs on
        /// a closed connection. It then enables settings and logging again. Start connects, sets
        /// the log columns and headers, runs one tick at once so data appears without waiting an
        /// interval, then starts the timer and locks settings and logging.
        /// </summary>
        private void menu_button_start_stop_Click(object sender, RoutedEventArgs e)
        {
            if (dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Stop();
                SFP.close();
                menu_button_start_stop.Header = "_Start";

                menu_button_settings.IsEnabled = true;

                menu_button_enable_logging.IsEnabled = true;
                menu_button_enable_logging.Background = new SolidColorBrush(Colors.Black);
                
                String temp = menu_button_enable_logging.Header as String;
                // Removes the exact suffix that Start appends to the logging header, so both
                // strings must stay identical.
                menu_button_enable_logging.Header = temp.Replace(" (Stop polling to enable/disable logging)", "");
            }
            else
            {  
                if (!SFP.initilize(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID, 4))
                {
                    SFP.close();

                    Error_Window temp = new Error_Window(Error_Window.failtoconnect_string(SIM100_GUI.Properties.Settings.Default.CAN_dongle_ID), "Failed to Connect to SIM100!");
                    // This connect-failure window is modeless, unlike the modal ones in the other
                    // handlers.
                    temp.Show();
                    return;
                }

                // These 26 names must match the count and order of the debug log row.
                if (loggerDebugRegisters != null)
                    loggerDebugRegisters.set_column_names(new string[] {
                        "Time (HH:mm:ss.fff)",
                        "Leakage Resistance Negative (Ohm)",
                        "Leakage Resistance Negative Uncertainty (%)",
                        "Leakage Resistance Positive (Ohm)",
                        "Leakage Resistance Positive Uncertainty (%)",
                        "Leakage Resistance Parallel (Ohm)",
                        "Leakage Resistance Parallel Uncertainty (%)",
                        
                        "Leakage Capacitance Negative (uF)",
                        "Leakage Capacitance Negative Uncertainty (%)",
                        "Leakage Capacitance Positive (uF)",
                        "Leakage Capacitance Positive Uncertainty (%)",
                        "Leakage Capacitance Parallel (uF)",
                        "Leakage Capacitance Parallel Uncertainty (%)",

                        "Leakage Location (%)",

                        "Battery Voltage Negative (V)",
                        "Battery Voltage Positive (V)",
                        "Chassis Voltage (V)",
                        "Power Supply Voltage (V)",

                        "Temperature (C)",
                        
                        "Status Field (hex)",
                        "SerialCTS (0/1)",
                        
                        "Vref0 (Volt)",
                        "Vref1 (Volt)",
                        "Vleak (Volt)",
                        "Vref2 (Volt)",
                        "Vref3 (Volt)",
                    });

                // These 23 names must match the count and order of the spare log row. Battery
                // voltage positive and negative take measurements 0 and 1 of the pos/neg voltage
                // read.
                if (loggerRegisters != null)
                    loggerRegisters.set_column_names(new string[] { 
                        "Time (HH:mm:ss.fff)",
                        "Electrical isolation (Ohm/V)",
                        "Electrical isolation uncertainty  (%)",
                        "Energy Stored (mJ)",
                        "Energy Stored Uncertainty  (%)",
                        
                        "Leakage Resistance Positive (kOhm)",
                        "Leakage Resistance Positive Uncertainty (%)",
                        
                        "Leakage Resistance Negative (kOhm)",
                        "Leakage Resistance Negative Uncertainty (%)",

                        "Leakage Capacitance Positive (nF)",
                        "Leakage Capacitance Positive Uncertainty (%)",
                        
                        "Leakage Capacitance Negative (nF)",
                        "Leakage Capacitance Negative Uncertainty (%)",
                        
                        "Battery Voltage Positive (V)",
                        "Battery Voltage Positive uncertainty (%)",
                        
                        "Battery Voltage Negative (V)",
                        "Battery Voltage Negative uncertainty (%)",

                        "Total Battery Voltage (V)",
                        "Total Battery Voltage uncertainty (%)",

                        "Maximum Measured Total Battery Voltage (V)",
                        "Maximum Measured Total Battery Voltage uncertainty (%)",

                        "Isolation Status byte (hex)",
                        "Isolation Errors Byte (hex)",
                    });

                // Each header reads the serial number over the connection just opened, along with
                // the sample rate and the GUI version string.
                loggerDebugRegisters?.write_header(new string[] {
                    String.Format("Sample rate: {0} milliseconds", polling_rate_millis),
                    "Serial Number: "+ SFP.read_serial_hexstr(),
                    "GUI version: "+ About.STR_VersionandCompiled() });
                loggerRegisters?.write_header(new string[] {
                    String.Format("Sample rate: {0} milliseconds", polling_rate_millis),
                    "Serial Number: "+ SFP.read_serial_hexstr(),
                    "GUI version: "+ About.STR_VersionandCompiled() });

                // Applied again here, so a changed polling_rate_millis takes effect from this
                // start.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, polling_rate_millis);
                // This first tick runs synchronously, before the timer is started, using the
                // loggers and columns prepared just above.
                dispatcherTimer_Tick(null, null);

                dispatcherTimer.Start();

                menu_button_start_stop.Header = "_Stop";

                menu_button_settings.IsEnabled = false;

                // Logging is locked while polling, so the loggers cannot be created or dropped in
                // the middle of a run. The header suffix tells the user why.
                menu_button_enable_logging.IsEnabled = false;
                menu_button_enable_logging.Background = new SolidColorBrush(Colors.LightGray);
                menu_button_enable_logging.Header += " (Stop polling to enable/disable logging)";
            }
        }  
    }
}
