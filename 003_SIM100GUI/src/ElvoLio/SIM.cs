/*
 * Drives the sensor through an FTDI USB serial dongle using the FTD2XX_NET library. initilize
 * opens the dongle by serial number, sets timeouts, latency and baud rate, and accepts the link
 * only when the part name read back starts with "SIM10". A write frame is 's', then 'n' plus the
 * CAN ID selector, then a length byte, an address and a big-endian payload. A read sends a request
 * for one address, sleeps, and reads a reply whose first byte must echo that address. The typed
 * readers (voltage, isolation, temperature, serial, firmware, part name, spare) all build on
 * get_register or on a raw read, so initilize must succeed before any of them is called.
 */
using FTD2XX_NET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ElvoLio
{
    public class SIM
    {

        /// <summary>
        /// Null until initilize runs; is_open and close check for null, while the send and read
        /// helpers use the field directly.
        /// </summary>
        FTDI ftdiDevice;

        /// <summary>
        /// Added to the character 'n' in every frame header, so selector 0 sends 'n' and selector 1
        /// sends 'o'.
        /// </summary>
        public byte _CANID_Selector = 0;

        /// <summary>
        /// Opens the connection to the SIM sensor.
        /// </summary>
        /// <param name="FTDI_Dongle_Name"></param>
        /// <returns>True if the connection was successful and safe to use.</returns>
        public bool initilize(string FTDI_Dongle_Name, byte CANID_Selector = 0)
        {

            SIM100_GUI.Debug_Logger.add($"--- Attempting to connect via FTDI port [{FTDI_Dongle_Name}] with CANID {CANID_Selector}");
            // Returns before a device is created, so an earlier ftdiDevice and selector stay in
            // place.
            if (FTDI_Dongle_Name == string.Empty) { return false; }
            _CANID_Selector = CANID_Selector;
            ftdiDevice = new FTDI();
            SIM100_GUI.Debug_Logger.add("--- checking OpenBySerialNumber");
            // By this point ftdiDevice already holds a new, unopened FTDI object, so is_open
            // returns false after this failure.
            if (ftdiDevice.OpenBySerialNumber(FTDI_Dongle_Name) != FTDI.FT_STATUS.FT_OK) { return false; /* Wrong Port */ }
            // Used as both the read and write timeout in milliseconds; a read that gets no answer
            // returns after this time with fewer bytes than requested.
            byte FTDI_TRANSFER_TIMEOUT = 20; // min value is 2
            SIM100_GUI.Debug_Logger.add("--- checking SetTimeouts");
            // From here on, a failed check closes the device again so that the port is not held.
            if (ftdiDevice.SetTimeouts(FTDI_TRANSFER_TIMEOUT, FTDI_TRANSFER_TIMEOUT) != FTDI.FT_STATUS.FT_OK) { ftdiDevice.Close(); return false; }
            SIM100_GUI.Debug_Logger.add("--- checking SetLatency");
            if (ftdiDevice.SetLatency(2) != FTDI.FT_STATUS.FT_OK) { ftdiDevice.Close(); return false; }
            SIM100_GUI.Debug_Logger.add("--- checking SetBaudRate");
            // The port runs at 156250 baud; the sensor has to use the same rate for any reply to
            // be understood.
            if (ftdiDevice.SetBaudRate(156250) != FTDI.FT_STATUS.FT_OK) { ftdiDevice.Close(); return false; }
            SIM100_GUI.Debug_Logger.add("--- checking read_partname");
            string partname;
            // read_partname throws on a failed FTDI write or read; the port is closed and the
            // exception is rethrown, so the caller sees an exception, not false.
            try { partname = read_partname(); }
            catch { ftdiDevice.Close(); throw; }
            SIM100_GUI.Debug_Logger.add($"--- Got back read_partname ---> [{partname}]");
            // A silent or wrong device makes get_register return 0, which decodes to four NUL
            // characters per word, so the name fails this prefix test.
            if (!partname.StartsWith("SIM10")) { ftdiDevice.Close(); return false; /* Wrong connection*/ }
            SIM100_GUI.Debug_Logger.add($"--- Connected OK to FTDI port [{FTDI_Dongle_Name}] with CANID {CANID_Selector}");
            return true;
        }

        public bool close()
        {
            // Returns false when initilize was never called; the field is kept, so is_open
            // afterwards reports the device's own IsOpen.
            if (ftdiDevice == null) { return false; }
            else { return ftdiDevice.Close() == FTDI.FT_STATUS.FT_OK; }
        }

        /// <summary>
        /// Checks if the port is open to the sensor
        /// </summary>
        /// <returns></returns>
        public bool is_open()
        {
            return ftdiDevice?.IsOpen ?? false;
        }

        private uint FTDI_send(byte[] data)
        {
            uint numBytesWritten = 0;
            // Any status other than FT_OK becomes a general Exception; otherwise the byte count
            // the driver reports is returned.
            if (ftdiDevice.Write(data, data.Length, ref numBytesWritten) != FTDI.FT_STATUS.FT_OK)    //Write method is used to send data to the device
            {
                throw new Exception("Sending data failed");
            }
            return numBytesWritten;
        }

        private uint FTDI_read(UInt32 length, ref byte[] data)
        {
            uint bytes_read = 0;
            // The buffer must hold at least length bytes; a timeout is not an error status, so a
            // short read returns a smaller count, not an exception.
            if (ftdiDevice.Read(data, length, ref bytes_read) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Recieving data failed");
            }
            return bytes_read;
        }

        ///Line drivers read Clear To Send (CTS) 
        public uint FTDI_read_CTS_Status()
        {
            byte modemstatus = 0;
            // The status this call returns is ignored; if modemstatus stays 0, the method reports
            // 0.
            ftdiDevice.GetModemStatus(ref modemstatus);
            // Only the CTS bit is looked at; the other modem bits may be set too.
            if ((modemstatus & 0x10) != 0)
            {
                return 1;   // this status bit returns a high (0x01) only when the line driver is pulling the CTS line to a low (<1V)
            }
            else
            {
                return 0;   // CTS is anything other than low (< 1V)
            }
        }

        /// <summary>
        /// Sends a request to the SIM sensor
        /// RETURN characters are required, FTDI sends the complete string at once not character by character...
        /// </summary>
        /// <param name="request"></param>
        public void send_request(byte request)
        {
            // Frame header: 's' followed by 'n' plus the selector.
            FTDI_send(new byte[] { (byte)'s', (byte)('n' + _CANID_Selector) });
            // A length of 1 announces a single address byte.
            FTDI_send(new byte[] { 1 });
            // The address is widened to Int16, so two bytes go out in machine order; on a
            // little-endian host Echo (194) is sent as C2 00.
            FTDI_send(BitConverter.GetBytes((Int16)request));
        }

        public void send_request(Registers.Addr reg) { send_request((byte)reg); }

        /// <summary>
        /// Sends a frame of length 5, one address byte plus four data bytes, then blocks for waitms
        /// (200 ms by default) to give the sensor time to act.
        /// </summary>
        public void send_data(byte request, Int32 send_data, int waitms = 200)
        {
            FTDI_send(new byte[] { (byte)'s', (byte)('n' + _CANID_Selector) });
            FTDI_send(new byte[] { 5 });
            var command_buffer = new byte[] { request };
            FTDI_send(command_buffer);
            var data_buffer = BitConverter.GetBytes(send_data);
            // Reversing the little-endian bytes puts the most significant byte first: 0x01234567
            // goes out as 01 23 45 67.
            Array.Reverse(data_buffer);
            FTDI_send(data_buffer);
            System.Threading.Thread.Sleep(waitms);
        }

        public void send_data(byte request, byte[] data, int waitms = 200)
        {
            FTDI_send(new byte[] { (byte)'s', (byte)('n' + _CANID_Selector) });

            // The length counts the address byte plus the data; because of the byte cast, 255 data
            // bytes wrap the length to 0.
            FTDI_send(new byte[] { (byte)(data.Length + 1) });

            //write register to set the table
            FTDI_send(new byte[] { request });
            // The copy keeps the caller's array unchanged; after the reverse, the last element of
            // data is sent first.
            var data_buffer = new List<byte>(data).ToArray();
            Array.Reverse(data_buffer);

            FTDI_send(data_buffer);

            Thread.Sleep(waitms);
        }

        public void send_data(Registers.Addr register, Int32 send_data, int waitms = 200) { this.send_data((byte)register, send_data, waitms); }

        /// <summary>
        /// Reads five bytes, the echoed address then four bytes with the most significant first; on
        /// a mismatch it returns 0, which looks the same as a real zero reading.
        /// </summary>
        public Int32 get_reply(uint register)
        {
            var NumBytes_toRead = (UInt32)5;
            byte[] data = new byte[NumBytes_toRead];
            Int32 ret = 0;
            FTDI_read(NumBytes_toRead, ref data);
            if (data[0] == (byte)register)
            {
                // Bytes are promoted to int before the shift, so a first data byte of 0x80 or more
                // gives a negative result: FF FF FF FE becomes -2.
                ret = data[1] << 24;
                ret |= data[2] << 16;
                ret |= data[3] << 8;
                ret |= data[4];
            }
            return ret;
        }

        ///gets the string buffer from the drivers
        public byte[] get_reply(byte addr, UInt32 length)
        {
            var data = new byte[length + 1];
            var read_data = FTDI_read((UInt32)data.Length, ref data);
            if (!(data[0] == addr) || !(read_data == data.Length)) { return null; // read error
            }
            // Return the data without the address
            return new List<byte>(data).GetRange(1, data.Length - 1).ToArray();
        }

        /// <summary>
        /// Sends the request, waits delay_ms (4 ms by default), then reads the reply; the read
        /// itself can still wait up to the 20 ms transfer timeout.
        /// </summary>
        public Int32 get_register(Registers.Addr reg, int delay_ms = 4)
        {
            send_request(reg);
            System.Threading.Thread.Sleep(delay_ms);

            return get_reply((UInt32)reg);
        }

        /// <summary>
        /// The channels read_voltage takes: battery negative, battery positive and chassis.
        /// </summary>
        public class Voltage_Selection
        {
            /// <summary>
            /// These values are the indexes read_voltage takes, 0 to 2 for Voltage_0 to Voltage_2;
            /// read_voltage also takes 3.
            /// </summary>
            public const byte VoltNegative = 0;
            public const byte VoltPositive = 1;
            public const byte Chassis = 2;
        }

        /// <summary>
        /// Only indexes 0 to 3 are taken; a raw value of -1500000 returns -1.5.
        /// </summary>
        public double read_voltage(byte index)
        {
            if (index == 0) { return get_register(Registers.Addr.Voltage_0) * ElvoLio.Registers.Scaling.Voltage; } // convert to 1uV / port
            else if (index == 1) { return get_register(Registers.Addr.Voltage_1) * ElvoLio.Registers.Scaling.Voltage; }
            else if (index == 2) { return get_register(Registers.Addr.Voltage_2) * ElvoLio.Registers.Scaling.Voltage; }
            else if (index == 3) { return get_register(Registers.Addr.Voltage_3) * ElvoLio.Registers.Scaling.Voltage; }
            else { throw new IndexOutOfRangeException("Voltage index out of range! (max is 3)."); }
        }

        public enum Isolation_Characterstic : int { Resistance = 0, Capacitance = 1 };

        /// <summary>
        /// These numeric values are not the register offsets; read_isolation maps each property to
        /// its offset with its own chain of checks.
        /// </summary>
        public enum Isolation_Property : int { Positive = 0, Positive_Uncertainty = 1, Negative = 2, Negative_Uncertainty = 3, Parallel = 4, Parallel_Uncertainty = 5 };

        public double read_isolation(Isolation_Characterstic characterstic, Isolation_Property property)
        {
            // The characteristic picks base 160 or 176; then only the line that matches the
            // property adds its offset, so only one addition happens. Capacitance with Parallel
            // gives 176 + 4 = 180, REG_Capacitance_CParallel.
            byte reg = 0;
            reg = (characterstic == Isolation_Characterstic.Resistance) ? (byte)Registers.Addr.REG_Resistance_RNeg : reg;
            reg = (characterstic == Isolation_Characterstic.Capacitance) ? (byte)Registers.Addr.REG_Capacitance_CNeg : reg;

            // Negative uses offset 0, the base itself.
            reg = (property == Isolation_Property.Negative) ? reg : reg;
            reg = (property == Isolation_Property.Negative_Uncertainty) ? (byte)(reg + 1) : reg;
            reg = (property == Isolation_Property.Positive) ? (byte)(reg + 2) : reg;
            reg = (property == Isolation_Property.Positive_Uncertainty) ? (byte)(reg + 3) : reg;
            reg = (property == Isolation_Property.Parallel) ? (byte)(reg + 4) : reg;
            reg = (property == Isolation_Property.Parallel_Uncertainty) ? (byte)(reg + 5) : reg;
            double ret = get_register((Registers.Addr)reg);
            // Only the three capacitance values are divided by 1000; for example raw 2200 becomes
            // 2.2. Their uncertainties and all resistance readings are returned as raw register
            // values.
            if (characterstic == Isolation_Characterstic.Capacitance)
            {
                if (property == Isolation_Property.Negative || property == Isolation_Property.Parallel || property == Isolation_Property.Positive)
                {
                    ret /= 1000; //nF
                }
            }
            return ret;
        }

        public double read_temperature()
        {
            // Reads only the first shunt temperature register.
            return get_register(Registers.Addr.ShuntTemperature0) * ElvoLio.Registers.Scaling.ShuntTemperature;
        }

        public void Reset()
        {
            // The fixed word goes out as 01 23 45 67, and the call blocks for the default 200 ms.
            send_data(Registers.Addr.Reset, 0x01234567);
        }
        public bool Ping(UInt32 data = 0x12345678)
        {
            // Writes the value to Echo with a 4 ms wait, then reads it back; the Int32 and UInt32
            // casts keep the bit pattern, so 0x80000000 still compares equal.
            send_data(Registers.Addr.Echo, (Int32)data, 4);
            UInt32 read_data = (UInt32)get_register(Registers.Addr.Echo, 4);
            if (data == read_data)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Each word keeps BitConverter order, least significant byte first on little-endian hosts,
        /// unlike part name and firmware, which reverse their words; word0 fills bytes 0 to 3,
        /// word1 bytes 4 to 7, and so on.
        /// </summary>
        public byte[] read_serial_raw()
        {
            var word0 = BitConverter.GetBytes(get_register(Registers.Addr.SerialNum_0));
            var word1 = BitConverter.GetBytes(get_register(Registers.Addr.SerialNum_1));
            var word2 = BitConverter.GetBytes(get_register(Registers.Addr.SerialNum_2));
            var word3 = BitConverter.GetBytes(get_register(Registers.Addr.SerialNum_3));

            var serialnumber = new byte[16];
            for (int i = 0; i < 4; i++)
            {
                serialnumber[i + 0] = word0[i];
                serialnumber[i + 4] = word1[i];
                serialnumber[i + 8] = word2[i];
                serialnumber[i + 12] = word3[i];
            }
            return serialnumber;
        }

        public string read_serial_hexstr()
        {
            return bytes_to_hexstr(read_serial_raw());
        }

        public static string bytes_to_hexstr(byte[] data)
        {
            // Each byte becomes two hex digits with no separators: { 0x0A, 0xFF } gives "0x0AFF".
            return "0x" + BitConverter.ToString(data).Replace("-", string.Empty);
        }

        public string read_firmware_version()
        {
            // Builds a 12-character ASCII string from three words, the most significant byte
            // first; bytes that are zero come out as NUL characters.
            var word0 = BitConverter.GetBytes(get_register(Registers.Addr.Firmware_Version_0));
            var word1 = BitConverter.GetBytes(get_register(Registers.Addr.Firmware_Version_1));
            var word2 = BitConverter.GetBytes(get_register(Registers.Addr.Firmware_Version_2));

            Array.Reverse(word0);
            Array.Reverse(word1);
            Array.Reverse(word2);

            return string.Empty + Encoding.ASCII.GetString(word0) + Encoding.ASCII.GetString(word1) + Encoding.ASCII.GetString(word2);// report string buffer
        }

        public string read_partname()
        {
            // Reversing each word puts the most significant byte first, so a word 0x53494D31 reads
            // as "SIM1"; the four words give 16 characters.
            var word0 = BitConverter.GetBytes(get_register(Registers.Addr.PartName_0));
            var word1 = BitConverter.GetBytes(get_register(Registers.Addr.PartName_1));
            var word2 = BitConverter.GetBytes(get_register(Registers.Addr.PartName_2));
            var word3 = BitConverter.GetBytes(get_register(Registers.Addr.PartName_3));

            Array.Reverse(word0);
            Array.Reverse(word1);
            Array.Reverse(word2);
            Array.Reverse(word3);

            return string.Empty + Encoding.ASCII.GetString(word0) + Encoding.ASCII.GetString(word1)
                + Encoding.ASCII.GetString(word2) + Encoding.ASCII.GetString(word3);
        }

        /// <summary>
        /// The diagnostic/spare read request gives you extra, general, information about the state of the SIM that is not faults, info, or the filtered parameters.
        /// Returns back an empty class if it was unable to get anything back from the SIM.
        /// </summary>
        /// <returns>Class Spare_Read</returns>
        public Spare_Read read_spare(Registers.Addr addr)
        {
            // Expects eight bytes: the address, a status byte, then two measurements, each a
            // 16-bit big-endian value followed by an uncertainty byte.
            send_request(addr);
            System.Threading.Thread.Sleep(4); // wait for table to update
            var data = new byte[8];             // New array
            uint numBytesfromSIM = FTDI_read((UInt32)data.Length, ref data);
            if ((numBytesfromSIM != 8) || (data[0] != (byte)addr))
            {
                // The zeroed buffer yields status 0, which Isolation_Status reads as OK, and two
                // zero measurements.
                data = new byte[8];
            }
            return new Spare_Read(data);
        }

        public class Spare_Isolation_Errors
        {
            public byte errors;
            public bool VxP_NC;
            public bool VxN_NC;
            public bool Chassis_NC;
            public bool VxNP_Reversed;
            public bool Chassis_Fail;
            public bool Power_Fail;
            public bool Chassis_Battery_Shorted;
            public bool BIT1, BIT0;
            /// <summary>
            /// BitArray index 0 is the least significant bit, so tmp[7] is 0x80; for example 0xC0
            /// sets VxN_NC and VxP_NC.
            /// </summary>
            public Spare_Isolation_Errors(byte b)
            {
                errors = b;
                System.Collections.BitArray tmp = new BitArray(new byte[] { b });
                VxN_NC = tmp[7];
                VxP_NC = tmp[6];
                Chassis_NC = tmp[5];
                VxNP_Reversed = tmp[4];
                Chassis_Fail = tmp[3];
                Power_Fail = tmp[2];
                BIT1 = tmp[1];
                BIT0 = tmp[0];
            }
            public string tohexstr()
            {
                // A single byte formats as two hex digits, for example "0xC0".
                return "0x" + System.BitConverter.ToString(new byte[] { errors });
            }
        }
        public class Spare_Read
        {
            public Isolation_Status isolation_status;
            public class Isolation_Status
            {
                byte status;
                public bool Hardware_Error, NoNewEstimates, High_Uncertainty, BIT4, High_Voltage_Battery, Low_Voltage_Battery;
                public Statebits_ Statebits;
                public bool BIT1, BIT0;
                public enum Statebits_ : int { OK = 0, Warning = 2, Fault = 3 };
                /// <summary>
                /// Bits 1 and 0 set the state: 00 gives OK, 10 Warning and 11 Fault; the pattern 01
                /// matches no branch and leaves Statebits at its default, OK. For example 0x83 sets
                /// Hardware_Error and gives Fault.
                /// </summary>
                public Isolation_Status(byte abyte)
                {
                    System.Collections.BitArray b = new BitArray(new byte[] { abyte });
                    status = abyte;
                    Hardware_Error = b[7];
                    NoNewEstimates = b[6];
                    High_Uncertainty = b[5];
                    BIT4 = b[4];
                    High_Voltage_Battery = b[3];
                    Low_Voltage_Battery = b[2];
                    BIT1 = b[1];
                    BIT0 = b[0];
                    if (!b[1] && !b[0]) { Statebits = Statebits_.OK; }
                    else if (b[1] && !b[0]) { Statebits = Statebits_.Warning; }
                    else if (b[1] && b[0]) { Statebits = Statebits_.Fault; }
                }
                public string tohexstr()
                {
                    return "0x" + System.BitConverter.ToString(new byte[] { status });
                }
            }
            public Measurement[] measurements;
            public class Measurement
            {
                public ushort Value;
                public byte Uncertainty;
            }
            /// <summary>
            /// Needs at least eight bytes; bytes[0], the echoed address, is not read. Bytes 01 F4
            /// 0A in positions 2 to 4 give Value 500 and Uncertainty 10.
            /// </summary>
            public Spare_Read(byte[] bytes)
            {
                isolation_status = new Isolation_Status(bytes[1]);
                measurements = new Measurement[] { new Measurement(), new Measurement() };
                measurements[0].Value = (ushort)((bytes[2] << 8) | bytes[3]);
                measurements[0].Uncertainty = bytes[4];
                measurements[1].Value = (ushort)((bytes[5] << 8) | bytes[6]);
                measurements[1].Uncertainty = bytes[7];
            }
        }

        public static int calc_percentto_SFP(double percent)
        {
            try
            {
                // The fraction scales the calibration maximum, so 0.5 gives half of it; a product
                // outside the Int32 range fails the checked cast and is rethrown as a general
                // Exception.
                return checked((int)(percent * SFP200_Simpleflash.CalValType_Float.max));
            }
            catch (Exception)
            {
                throw new Exception("Conversion of double to int for SFP calibration value was out of bounds!");
            }
        }

        public static double calc_SFP_topercent(int calibration_value)
        {
            // Divides by the same maximum, so it reverses calc_percentto_SFP up to the integer
            // truncation.
            return (double)calibration_value / SFP200_Simpleflash.CalValType_Float.max;
        }
    }
}
