/*
 * Flashes a firmware .bin file to a device over an FTDI USB serial link from a WPF window. At
 * startup, or through the firmware button, a file is chosen and checked, then loaded into padded,
 * and its last 4 bytes become checksum; the combo box is filled with the connected FTDI devices.
 * The flash button calls send, which opens the selected device and starts a BackgroundWorker. Its
 * DoWork runs the whole exchange: unlock, erase wait, bootloader handshake, length, 8-byte data
 * frames, checksum and a final frame. Progress and completion events update the UI, close the
 * device and re-enable the controls.
 */
using FTD2XX_NET;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;

namespace SFP200_Simpleflash {
	public partial class MainWindow {
		FTDI ftdiDevice = new FTDI();
		/// <summary>
		/// Built little-endian from the file's last 4 bytes and sent after all data frames.
		/// </summary>
		uint checksum;
		/// <summary>
		/// Set by send from the checkboxes (0, 1 or 2) and read by DoWork to pick the unlock frame;
		/// if no box is checked it keeps its previous value, 0 on first use.
		/// </summary>
		uint device_type;
		BackgroundWorker backgroundWorker1 = new BackgroundWorker();
		/// <summary>
		/// The whole firmware file, including its 4 trailing checksum bytes; only the first Length
		/// - 4 bytes are sent as data.
		/// </summary>
		byte[] padded;
		/// <summary>
		/// Optional hooks that get the selected device serial before opening and after closing the
		/// device.
		/// </summary>
		public Func<string, bool> preupdatefw;
		public Func<string, bool> postupdatefw;
		DataBindingFiddle label_string = new DataBindingFiddle() { test_test = "", fw_name="firmware file"};

		public MainWindow() {
			InitializeComponent();
			backgroundWorker1.DoWork += backgroundWorker1_DoWork;
			backgroundWorker1.ProgressChanged += backgroundWorker1_ProgressChanged;
			// ReportProgress and CancelAsync throw InvalidOperationException unless these two
			// flags are set.
			backgroundWorker1.WorkerReportsProgress = true;
			backgroundWorker1.RunWorkerCompleted += backgroundWorker1_RunWorkerCompleted;
			backgroundWorker1.WorkerSupportsCancellation = true;

			label1.DataContext = label_string;
			label_fw.DataContext = label_string;
		}

		/// <summary>
		/// Runs on the UI thread, opens the device and returns at once; the flash itself runs on
		/// the worker, and the device stays open until RunWorkerCompleted closes it.
		/// </summary>
		bool send() {
			if (preupdatefw != null)
				preupdatefw(comboBox.SelectedItem as string);

			button.Content = "Cancel";
			label_string.test_test ="Updating ...";

			uint numDevs = 0;
			ftdiDevice.GetNumberOfDevices(ref numDevs);
			// The combo box index matches the enumeration order used in Window_Initialized.
			if (ftdiDevice.OpenByIndex((uint)comboBox.SelectedIndex) != FTDI.FT_STATUS.FT_OK)
				return false;
			if (ftdiDevice.SetBaudRate(156250) != FTDI.FT_STATUS.FT_OK) {
				ftdiDevice.Close();
				return false;
			}
			ftdiDevice.SetTimeouts(1000, 1000);

			if (checkBox_SFP200.IsChecked == true)
				device_type = 0;
			else if (checkBox_SIM100.IsChecked == true)
				device_type = 1;
			else if (checkBox_SCD.IsChecked == true)
				device_type = 2;

			// From here the Cancel caption on the button routes the next click to CancelAsync.
			backgroundWorker1.RunWorkerAsync();

			return true;
		}

		/// <summary>
		/// Every write is a 3-byte header (0x73, command, 0x08) followed by exactly 8 bytes.
		/// Cancellation is only polled between steps, so a pending cancel takes effect at the next
		/// check.
		/// </summary>
		void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e) {
			
			if (device_type == 0) {
				var key = BitConverter.GetBytes(12293685432243126696ul);
				// BitConverter gives host byte order, so on a little-endian host reversing sends
				// the key most significant byte first; length and checksum below are sent
				// unreversed.
				Array.Reverse(key);
				FTDI_send(ftdiDevice, new byte[] { 0x73, 0x6E, 0x08 });
				FTDI_send(ftdiDevice, key);

			// SV12C2
			} else if (device_type == 1) {
				var key = BitConverter.GetBytes(12293685432243126701ul);
				Array.Reverse(key);
				FTDI_send(ftdiDevice, new byte[] { 0x73, 0x72, 0x08 });
				FTDI_send(ftdiDevice, key);

			// SCD
			} else if (device_type == 2)
			{
				var key = BitConverter.GetBytes(12293685432243126698ul);
				Array.Reverse(key);
				FTDI_send(ftdiDevice, new byte[] { 0x73, 0x6E, 0x08 });
				FTDI_send(ftdiDevice, key);
			}

			// Four one-second waits, each preceded by a cancel check, give the device time to
			// erase.
			Application.Current.Dispatcher.Invoke(new Action(() => { label_string.test_test = "Erasing, 4"; }));
			if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			Thread.Sleep(1000);
			Application.Current.Dispatcher.Invoke(new Action(() => { label_string.test_test = "Erasing, 3"; }));
			if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			Thread.Sleep(1000);
			Application.Current.Dispatcher.Invoke(new Action(() => { label_string.test_test = "Erasing, 2"; }));
			if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			Thread.Sleep(1000);
			Application.Current.Dispatcher.Invoke(new Action(() => { label_string.test_test = "Erasing, 1"; }));
			if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			Thread.Sleep(1000);

			// Enter modern bootloader
			label_string.test_test = "Waiting for device";
			// Tries command 0x76 first. If two 3-byte reads both fail to return ACK, it falls back
			// to 0x6E and repeats the unlock until ACK arrives or the user cancels.
			var key2 = BitConverter.GetBytes(10637607055105225490ul);
			Array.Reverse(key2);
			byte flash_command = 0x76;
			FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08 });
			FTDI_send(ftdiDevice, key2);
			// A short read leaves zero bytes in the buffer, so the string then differs from ACK;
			// with the 1000 ms timeouts each attempt waits about a second.
			if (FTDI_read(ftdiDevice, 3) != "ACK") {
				Thread.Sleep(500);
				if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
				// New bootloader didn't respond, try sending legacy command
				if (FTDI_read(ftdiDevice, 3) != "ACK") {
					// Every later frame reuses whichever command the handshake settled on.
					flash_command = 0x6E;
					label_string.test_test = "Switching to legacy bootloader mode";
					FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08 });
					FTDI_send(ftdiDevice, key2);
					while (FTDI_read(ftdiDevice, 3) != "ACK") {
						if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
					}
				}
			}
			if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			// Transmit Length in uint64, padded to 64-bits
			ulong length = (ulong)padded.Length - 4;
			FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08 });
			FTDI_send(ftdiDevice, BitConverter.GetBytes(length));
			// The reply is read but not checked.
			FTDI_read(ftdiDevice, 3);

			// Transmit data in 11 byte packages: 3 header, 8 data
			for (int i = 0; i < (padded.Length - 4); i = i + 8)
			{
				if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
				// FW_File_Checks ensures Length - 4 is a multiple of 16, so i + 7 always stays
				// inside the data; for a 1028-byte file, i runs 0, 8, ... 1016, which is 128
				// frames.
				FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08,
											padded[i],padded[i+1],padded[i+2],padded[i+3],padded[i+4],padded[i+5],padded[i+6],padded[i+7]});
				FTDI_read(ftdiDevice, 3);

				// Divides by the full length, checksum included, so 100 is never reported; the
				// last frame of a 1028-byte file gives 1016/1028, shown as 98%.
				var progress = (float)i / (float)(padded.Length);
				backgroundWorker1.ReportProgress((int)(progress * 100));
			}

			// Transmit checksum
			FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08 });
			// Only this reply must be ACK before finishing; the loop repeats reads until ACK
			// arrives or the user cancels.
			FTDI_send(ftdiDevice, BitConverter.GetBytes((ulong)checksum));
			while (FTDI_read(ftdiDevice, 3) != "ACK") {
				if (backgroundWorker1.CancellationPending) { e.Cancel = true; return; }
			}

			// Finally, send the FIN and let the bootloader reset to the main application
			ulong done = 5713737845577041920ul;
			// No reply is read after the final frame; the worker simply ends.
			FTDI_send(ftdiDevice, new byte[] { 0x73, flash_command, 0x08 });
			FTDI_send(ftdiDevice, BitConverter.GetBytes(done));
		}

		void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			progressBar1.Value = e.ProgressPercentage;
			// At 0%, for the first frame, the label keeps its previous text.
			if (e.ProgressPercentage > 0) {
				label_string.test_test = "FLASHING ~ : " + e.ProgressPercentage.ToString() + "%";

			}
		}

		/// <summary>
		/// Runs for success, cancel and error alike; exceptions thrown by FTDI_send or FTDI_read in
		/// DoWork arrive here as e.Error. The device is closed in every case.
		/// </summary>
		void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			ftdiDevice.Close();
			if (postupdatefw != null)
				postupdatefw(comboBox.SelectedItem as string);

			if (e.Cancelled) {
				label_string.test_test = "Cancelled by user, restart target before continuing";
				button.Content = "Flash Firmware";
				comboBox.IsEnabled = true;
				button_fw.IsEnabled = true;
				stack_panel_select.IsEnabled = true;
			} else if (e.Error != null) {
				label_string.test_test = "There was an error running the process. The thread aborted";
				button.Content = "Flash Firmware";
				comboBox.IsEnabled = true;
				button_fw.IsEnabled = true;
				stack_panel_select.IsEnabled = true;
			} else {
				label_string.test_test = "COMPLETE!";
				button.Content = "Flash Firmware";
				comboBox.IsEnabled = true;
				button_fw.IsEnabled = true;
				stack_panel_select.IsEnabled = true;
				progressBar1.Value = 0;
			}
		}

		/// <summary>
		/// Turns any non-OK write status into an exception, which ends the worker with an error.
		/// </summary>
		static uint FTDI_send(FTDI device, byte[] data) {
			uint written = 0;

			if (device.Write(data, data.Length, ref written) != FTDI.FT_STATUS.FT_OK)
				throw new Exception("Sending data failed");
			return written;
		}

		static uint FTDI_send(FTDI device, string data) {
			uint written = 0;

			if (device.Write(data, data.Length, ref written) != FTDI.FT_STATUS.FT_OK)
				throw new Exception("Sending data failed");
			return written;
		}

		/// <summary>
		/// Returns exactly length characters. Unread positions stay zero, so callers compare the
		/// result with "ACK".
		/// </summary>
		static string FTDI_read(FTDI device, uint length) {
			byte[] read_bytes = new byte[length];
			uint bytes_read = 0;
			if (device.Read(read_bytes, length, ref bytes_read) != FTDI.FT_STATUS.FT_OK)
				throw new Exception("Recieving data failed");
			return System.Text.Encoding.ASCII.GetString(read_bytes);
		}

		/// <summary>
		/// Accepts only .bin files from 1 KiB to 128 KiB whose size minus 4 is a multiple of 16. A
		/// 1028-byte file passes; 1030 fails, since 1026 % 16 = 2.
		/// </summary>
		static bool FW_File_Checks(string filepath) {
			if ( !filepath.EndsWith(".bin")) {
				MessageBox.Show("File " + filepath + " does not have a .bin extension and therefore not a firmware upgrade file.");
				return false;
			} else {
				var fileInfo = new FileInfo(filepath);
				if (fileInfo.Length > 128 * 1024) {
					MessageBox.Show("File " + filepath + " is larger than 128kB and therefore not a firmware upgrade file.");
					return false;
				}
				if (fileInfo.Length < 1 * 1024) {
					MessageBox.Show("File " + filepath + " is smaller than 1kB and therefore not a firmware upgrade file.");
					return false;
				}
				if ((fileInfo.Length - 4) % 16 != 0) {
					MessageBox.Show("File " + filepath + " is not as expected and therefore not a firmware upgrade file.");
					return false;
				}
				return true;
			}
		}

		private void Window_Initialized(object sender, EventArgs e) {
			//Discover all FTDI devices connected
			uint numDevs = 0;
			ftdiDevice.GetNumberOfDevices(ref numDevs);
			// The list is indexed in the same order as OpenByIndex expects.
			FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevs];
			ftdiDevice.GetDeviceList(ftdiDeviceList);

			//Add FTDI devices to the GUI selection list
			for (int i = 0; i < numDevs; i++)
				comboBox.Items.Add(ftdiDeviceList[i].SerialNumber.ToString());


			OpenFileDialog open_file_dialog = new OpenFileDialog();
			open_file_dialog.Filter = "binary files (*.bin)|*.bin|All files (*.*)|*.*";
			open_file_dialog.RestoreDirectory = true;
			open_file_dialog.DefaultExt = "bin";
			open_file_dialog.FileName = "firmware.bin";

			// If the dialog is closed or the file is rejected, the flash button is disabled until
			// button_fw_Click loads a valid file.
			if (open_file_dialog.ShowDialog() != true) {
				button.IsEnabled = false;
				return;
			}

			if (!FW_File_Checks(open_file_dialog.FileName)) {
				button.IsEnabled = false;
				return;
			}

			// Read complete packets directly from rom/flash library .bin file
			padded = File.ReadAllBytes(open_file_dialog.FileName);
			label_string.fw_name = open_file_dialog.SafeFileName;
			// Grab the checksum from the last 4 bytes of the file
			checksum = ((uint)padded[padded.Length - 1]) << 24;
			// Byte order is little-endian: trailing bytes 78 56 34 12 give checksum 0x12345678.
			checksum |= ((uint)padded[padded.Length - 2]) << 16;
			checksum |= ((uint)padded[padded.Length - 3]) << 8;
			checksum |= ((uint)padded[padded.Length - 4]);
		}

		private void button_Click(object sender, RoutedEventArgs e) {
			// The button caption acts as the state: "Flash Firmware" starts a run, and "Cancel"
			// (set in send) only asks the worker to stop.
			if ((string)button.Content == "Flash Firmware") {
				comboBox.IsEnabled = false;
				button_fw.IsEnabled = false;
				stack_panel_select.IsEnabled = false;

				if (send() == false) {
					MessageBox.Show("Unable to connect to FTDI");
					comboBox.IsEnabled = true;
					button_fw.IsEnabled = true;
					stack_panel_select.IsEnabled = true;
					button.Content = "Flash Firmware";
				}
			} else if ((string)button.Content == "Cancel")
				backgroundWorker1.CancelAsync();
		}

		/// <summary>
		/// Repeats the startup file selection; a rejected or dismissed choice disables flashing but
		/// leaves the previous padded and checksum in place.
		/// </summary>
		private void button_fw_Click(object sender, RoutedEventArgs e) {
			OpenFileDialog open_file_dialog = new OpenFileDialog();
			open_file_dialog.Filter = "binary files (*.bin)|*.bin|All files (*.*)|*.*";
			open_file_dialog.RestoreDirectory = true;
			open_file_dialog.DefaultExt = "bin";
			open_file_dialog.FileName = "firmware.bin";

			if (open_file_dialog.ShowDialog() != true) {
				button.IsEnabled = false;
				return;
			}

			if (!FW_File_Checks(open_file_dialog.FileName)) {
				button.IsEnabled = false;
				return;
			}
			// Read complete packets directly from rom/flash library .bin file
			padded = File.ReadAllBytes(open_file_dialog.FileName);
			// On success this re-enables the flash button that a failed selection may have
			// disabled.
			label_string.fw_name = open_file_dialog.SafeFileName;
			// Grab the checksum from the last 4 bytes of the file
			checksum = ((uint)padded[padded.Length - 1]) << 24;
			checksum |= ((uint)padded[padded.Length - 2]) << 16;
			checksum |= ((uint)padded[padded.Length - 3]) << 8;
			checksum |= ((uint)padded[padded.Length - 4]);
			// Unlock the send button
			button.IsEnabled = true;
		}
	}
}
