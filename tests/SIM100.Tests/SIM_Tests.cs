using System;
using System.Buffers.Binary;
using System.Text;
using ElvoLio;
using FTD2XX_NET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SIM100.Tests
{
    /// <summary>
    /// The module is the FTDI stand-in's simulated SIM100; values reach it only through SIM's own
    /// writes.
    /// </summary>
    public class SIM_Tests
    {
        const string adapter = "SIMSTUB0";

        static SIM connect()
        {
            var sim = new SIM();
            // initilize is true only when the adapter opens and the module answers as a SIM100.
            Assert.True(sim.initilize(adapter, 4));
            return sim;
        }

        /// <summary>
        /// The value whose most significant byte first are the ASCII characters of text.
        /// </summary>
        static int ascii_word(string text)
        {
            // Pads to four bytes with nuls and reads them most significant first, so ".13" becomes
            // '.', '1', '3', 0 and '.' is the top byte.
            return BinaryPrimitives.ReadInt32BigEndian(Encoding.ASCII.GetBytes(text.PadRight(4, '\0')));
        }

        [Fact]
        public void connects_through_the_adapter_and_closes()
        {
            var sim = connect();
            Assert.True(sim.is_open());
            Assert.True(sim.close());
            Assert.False(sim.is_open());
        }

        [Fact]
        public void refuses_an_empty_or_unknown_adapter_and_close_without_connecting()
        {
            Assert.False(new SIM().initilize(string.Empty, 4));
            Assert.False(new SIM().initilize("NOSUCHFT", 4));
            // A SIM that never connected reports false on close.
            Assert.False(new SIM().close());
        }

        [Fact]
        public void refuses_a_module_that_is_not_a_sim100_and_frees_the_adapter()
        {
            var sim = connect();
            // Changing the part name makes the next initilize see a module that is not a SIM100.
            sim.send_data(Registers.Addr.PartName_0, ascii_word("SFP2"), 0);
            sim.close();
            Assert.False(new SIM().initilize(adapter, 4));
            // The adapter is free again; the part name is put back through it.
            var ftdi = new FTDI();
            // Opening succeeds only if the refused initilize closed the adapter again, since only
            // one handle can hold it.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, ftdi.OpenBySerialNumber(adapter));
            uint written = 0;
            // A raw write frame: 's', id 'n', length 5 for the address byte plus four data bytes,
            // address 1, then "SIM1". This restores the part name the other tests need.
            ftdi.Write(new byte[] { (byte)'s', (byte)'n', 5, 1, (byte)'S', (byte)'I', (byte)'M', (byte)'1' }, 8, ref written);
            ftdi.Close();
        }

        [Fact]
        public void reads_each_voltage_channel_in_volts()
        {
            var sim = connect();
            // Voltages are stored in millionths of a volt, so 12500000 reads as 12.5 V.
            sim.send_data(Registers.Addr.Voltage_0, 12500000, 0);
            sim.send_data(Registers.Addr.Voltage_1, -3250000, 0);
            sim.send_data(Registers.Addr.Voltage_2, 750, 0);
            sim.send_data(Registers.Addr.Voltage_3, 24000000, 0);
            // VoltNegative reads Voltage_0 and VoltPositive reads Voltage_1.
            Assert.Equal(12.5, sim.read_voltage(SIM.Voltage_Selection.VoltNegative), 9);
            Assert.Equal(-3.25, sim.read_voltage(SIM.Voltage_Selection.VoltPositive), 9);
            Assert.Equal(0.00075, sim.read_voltage(SIM.Voltage_Selection.Chassis), 9);
            Assert.Equal(24.0, sim.read_voltage(3), 9);
            // Only channels 0 to 3 exist.
            Assert.Throws<IndexOutOfRangeException>(() => sim.read_voltage(4));
            sim.close();
        }

        [Fact]
        public void reads_each_isolation_value_from_its_own_register()
        {
            var sim = connect();
            // Each register is given its own number times 1000, so every returned value shows
            // which register it came from.
            for (byte reg = 160; reg <= 165; reg++)
                sim.send_data(reg, reg * 1000, 0);
            for (byte reg = 176; reg <= 181; reg++)
                sim.send_data(reg, reg * 1000, 0);
            // Each property's offset from the negative value's register.
            var offsets = new[] {
                (SIM.Isolation_Property.Negative, 0), (SIM.Isolation_Property.Negative_Uncertainty, 1),
                (SIM.Isolation_Property.Positive, 2), (SIM.Isolation_Property.Positive_Uncertainty, 3),
                (SIM.Isolation_Property.Parallel, 4), (SIM.Isolation_Property.Parallel_Uncertainty, 5) };
            foreach (var (property, offset) in offsets)
            {
                // For example, Positive has offset 2, so it reads register 162 and returns 162000.
                Assert.Equal((160 + offset) * 1000, sim.read_isolation(SIM.Isolation_Characterstic.Resistance, property));
                // Capacitances come back divided by 1000, their uncertainties raw.
                Assert.Equal((176 + offset) * (offset % 2 == 1 ? 1000 : 1), sim.read_isolation(SIM.Isolation_Characterstic.Capacitance, property));
            }
            sim.close();
        }

        [Fact]
        public void reads_the_temperature_in_thousandths()
        {
            var sim = connect();
            // 25340 thousandths of a degree reads as 25.34.
            sim.send_data(Registers.Addr.ShuntTemperature0, 25340, 0);
            Assert.Equal(25.34, sim.read_temperature(), 9);
            sim.close();
        }

        [Fact]
        public void pings_through_the_echo_register()
        {
            var sim = connect();
            // Ping is true only when the module answers.
            Assert.True(sim.Ping());
            sim.close();
        }

        [Fact]
        public void reads_a_spare_register()
        {
            var sim = connect();
            // send_data sends the array last byte first, so this is stored as status, value,
            // uncertainty, value, uncertainty: 0xA6, 500, 7, 65535, 9.
            sim.send_data((byte)Registers.Addr.REG_Isolation_Resistance, new byte[] { 9, 0xFF, 0xFF, 7, 0xF4, 0x01, 0xA6 }, 0);
            var spare = sim.read_spare(Registers.Addr.REG_Isolation_Resistance);
            var status = spare.isolation_status;
            // 0xA6 is 1010 0110. Its bits 7 down to 2 are the six flags in this order, and its low
            // two bits, 10, give Warning.
            Assert.Equal(new[] { true, false, true, false, false, true }, new[] { status.Hardware_Error, status.NoNewEstimates,
                status.High_Uncertainty, status.BIT4, status.High_Voltage_Battery, status.Low_Voltage_Battery });
            Assert.Equal(SIM.Spare_Read.Isolation_Status.Statebits_.Warning, status.Statebits);
            Assert.Equal("0xA6", status.tohexstr());
            // 0xF4, 0x01 taken least significant first is 0x01F4 = 500.
            Assert.Equal(500, spare.measurements[0].Value);
            Assert.Equal(7, spare.measurements[0].Uncertainty);
            Assert.Equal(65535, spare.measurements[1].Value);
            Assert.Equal(9, spare.measurements[1].Uncertainty);
            sim.close();
        }

        [Fact]
        public void a_short_spare_reply_reads_as_zeros()
        {
            var sim = connect();
            // This stores only four bytes, fewer than a spare read needs, so the status and all
            // measurements read as zero.
            sim.send_data(Registers.Addr.REG_Voltages_PosNeg, -1, 0);
            var spare = sim.read_spare(Registers.Addr.REG_Voltages_PosNeg);
            Assert.Equal("0x00", spare.isolation_status.tohexstr());
            Assert.All(spare.measurements, m => { Assert.Equal(0, m.Value); Assert.Equal(0, m.Uncertainty); });
            sim.close();
        }

        [Theory]
        [InlineData(0x00, SIM.Spare_Read.Isolation_Status.Statebits_.OK)]
        [InlineData(0x01, SIM.Spare_Read.Isolation_Status.Statebits_.OK)]
        [InlineData(0xFE, SIM.Spare_Read.Isolation_Status.Statebits_.Warning)]
        [InlineData(0x03, SIM.Spare_Read.Isolation_Status.Statebits_.Fault)]
        public void state_bits_are_the_two_lowest_bits(byte status, SIM.Spare_Read.Isolation_Status.Statebits_ expected)
        {
            // Only the low two bits count: 0x01 is still OK, 0xFE ends in 10 and gives Warning,
            // 0x03 gives Fault.
            Assert.Equal(expected, new SIM.Spare_Read.Isolation_Status(status).Statebits);
        }

        [Fact]
        public void isolation_error_flags_are_the_six_highest_bits()
        {
            // 0x94 is 1001 0100. Its bits 7 down to 2 give the flags in order, from VxN_NC to
            // Power_Fail.
            var errors = new SIM.Spare_Isolation_Errors(0x94);
            Assert.Equal(new[] { true, false, false, true, false, true }, new[] { errors.VxN_NC, errors.VxP_NC,
                errors.Chassis_NC, errors.VxNP_Reversed, errors.Chassis_Fail, errors.Power_Fail });
            // 0x68 is 0110 1000, the opposite pattern in those six bits.
            errors = new SIM.Spare_Isolation_Errors(0x68);
            Assert.Equal(new[] { false, true, true, false, true, false }, new[] { errors.VxN_NC, errors.VxP_NC,
                errors.Chassis_NC, errors.VxNP_Reversed, errors.Chassis_Fail, errors.Power_Fail });
            Assert.Equal("0x68", errors.tohexstr());
        }

        [Fact]
        public void reads_the_identity()
        {
            var sim = connect();
            sim.send_data(Registers.Addr.Firmware_Version_0, ascii_word("0.99"), 0);
            sim.send_data(Registers.Addr.Firmware_Version_1, ascii_word(".13"), 0);
            sim.send_data(Registers.Addr.Firmware_Version_2, 0, 0);
            sim.send_data(Registers.Addr.SerialNum_0, 0x01020304, 0);
            sim.send_data(Registers.Addr.SerialNum_1, 0x05060708, 0);
            sim.send_data(Registers.Addr.SerialNum_2, 0x090A0B0C, 0);
            sim.send_data(Registers.Addr.SerialNum_3, 0x0D0E0F10, 0);
            Assert.Equal("SIM100".PadRight(16, '\0'), sim.read_partname());
            // Three words give twelve characters: "0.99", ".13" and a nul, then four nuls.
            Assert.Equal("0.99.13".PadRight(12, '\0'), sim.read_firmware_version());
            // Each word's bytes come least significant first.
            Assert.Equal("0x04030201080706050C0B0A09100F0E0D", sim.read_serial_hexstr());
            sim.close();
        }

        [Fact]
        public void writes_and_reads_the_maximum_working_voltage_as_two_bytes()
        {
            var sim = connect();
            // As Settings writes it: the value's bytes, then the echo, most significant byte first.
            sim.send_data((byte)Registers.Addr.Maximum_Working_Voltage, BitConverter.GetBytes((ushort)500), 0);
            var bytes = sim.get_reply((byte)Registers.Addr.Maximum_Working_Voltage, 2);
            // The first byte is the most significant, so 500 = 0x01F4 comes back as 0x01, 0xF4.
            Assert.Equal(500, (bytes[0] << 8) + bytes[1]);
            // A reply of another length is a read error.
            sim.send_request(Registers.Addr.Maximum_Working_Voltage);
            // The register holds two bytes, so asking for four gets null.
            Assert.Null(sim.get_reply((byte)Registers.Addr.Maximum_Working_Voltage, 4));
            sim.close();
        }

        [Fact]
        public void calibration_values_are_fixed_point_fractions_truncated_toward_zero()
        {
            // The fraction is multiplied by int.MaxValue: 1.0 maps to max itself.
            Assert.Equal(int.MaxValue, SIM.calc_percentto_SFP(1.0));
            // 0.5 × 2147483647 = 1073741823.5, and the half is dropped.
            Assert.Equal(1073741823, SIM.calc_percentto_SFP(0.5));
            // The value is truncated toward zero, not floored, so -0.5 gives -1073741823 rather
            // than -1073741824.
            Assert.Equal(-1073741823, SIM.calc_percentto_SFP(-0.5));
            Assert.Equal(1.0, SIM.calc_SFP_topercent(int.MaxValue));
            // The round trip matches only to 9 digits, because truncation lost half a unit.
            Assert.Equal(-0.5, SIM.calc_SFP_topercent(SIM.calc_percentto_SFP(-0.5)), 9);
        }

        [Theory]
        [InlineData(0, Registers.Addr.Table_0, Registers.Addr.Table_0_CRC)]
        [InlineData(1, Registers.Addr.Table_1, Registers.Addr.Table_1_CRC)]
        [InlineData(2, Registers.Addr.Table_2, Registers.Addr.Table_2_CRC)]
        [InlineData(3, Registers.Addr.Table_3, Registers.Addr.Table_3_CRC)]
        public void a_table_maps_to_its_data_and_crc_registers(byte index, Registers.Addr data, Registers.Addr crc)
        {
            // The write and read registers of a table are the same; its CRC has a separate
            // register.
            var table = new Table_Regs(index);
            Assert.Equal(data, table.Table_write);
            Assert.Equal(data, table.Table_read);
            Assert.Equal(crc, table.Table_CRC_read);
        }

        [Fact]
        public void a_table_index_past_3_throws()
        {
            // Only tables 0 to 3 exist.
            Assert.Throws<IndexOutOfRangeException>(() => new Table_Regs(4));
        }
    }
}
