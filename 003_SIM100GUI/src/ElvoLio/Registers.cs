/*
 * Holds the register map and constants used to talk to the sensor: a protocol version selector,
 * scale factors that turn raw integer register values into readable units, delays in milliseconds
 * for table work, and the byte-valued register addresses. SIM sends an Addr value as the request
 * byte of each frame and compares it with the first byte of each reply, so every address must fit
 * in a byte and match the device. Several readers in SIM depend on the layout of these numbers,
 * not only on the names.
 */
namespace ElvoLio
{
    public class Registers
    {
        /// <summary>
        /// Defaults to Rev4; the private setter means only code inside Registers can change it.
        /// </summary>
        public static Version version { get; private set; } = Version.Rev4;

        public enum Version : int
        {
            /// <summary>
            /// The backing values are 1, 3 and 4, so casting any other int to Version gives an
            /// unnamed value.
            /// </summary>
            Harmonoized_Rev0_Perliminary = 1,
            Harmonoized_Rev3_Perliminary = 3,
            Rev4 = 4,
        };

        // required to convert the register value to a readable value
        // arch d was originally in uV, A, etc. Doubles single precision (base 10 exponents) -- conv for newer
        public class Scaling
        {
            /// <summary>
            /// A raw register count times this factor gives the readable value: 400000000 counts
            /// gives 400.0, and the Int32 range caps readings near 2147.
            /// </summary>
            public const double Voltage = 1E-6;
            public const double Current = 1E-6;
            /// <summary>
            /// A raw reading of 25000 becomes 25.0 through read_temperature.
            /// </summary>
            public const double ShuntTemperature = 1E-3;
            /// <summary>
            /// Uses the same 1E-6 factor as voltage and current.
            /// </summary>
            public const double Coulomb_Counts = 1E-6;
        }
        public class Register_Delays_ms
        {
            /// <summary>
            /// Values are milliseconds, as the class name states.
            /// </summary>
            public const int Calc_CRC = 100;
            public const int Table_Write = 20;
            public const int Wait_Restart = 200;
        }

        // Register addresses //

        // base page for registers, 3 = SIM-100/100HV, 4 = "sub" unit (SIMEOD/SIM100HVEC
        public enum Addr : byte
        {
            /// <summary>
            /// Enum members may share a value, so a cast from a byte returns whichever name
            /// matches; Maximum_Working_Voltage below is one such alias.
            /// </summary>
            Error_Duplicate = 0,
            //apg. 19-20/44, reg# --> datasheet pg
            Firmware_Version_2 = 7,
            /// <summary>
            /// read_firmware_version reads words 0, 1 and 2 in that order, whatever order they are
            /// declared in.
            /// </summary>
            Firmware_Version_0 = 5,
            Firmware_Version_1 = 6,
            /// <summary>
            /// read_partname joins these four 32-bit words into 16 ASCII characters, so they must
            /// stay at consecutive word positions 0 to 3.
            /// </summary>
            PartName_0 = 1,
            PartName_1 = 2,
            PartName_2 = 3,
            PartName_3 = 4,

            /// <summary>
            /// read_serial_raw packs these four words into a 16-byte serial number.
            /// </summary>
            SerialNum_0 = 8,
            SerialNum_1 = 9,
            SerialNum_2 = 10,
            SerialNum_3 = 11,

            /// Tables
            /// ======
            Table_Control = 22,
            /// <summary>
            /// Table_Regs maps table index 0 to 3 onto these CRC addresses and onto Table_0 to
            /// Table_3 below.
            /// </summary>
            Table_0_CRC = 24,
            Table_1_CRC = 25,
            Table_2_CRC = 26,
            Table_3_CRC = 27,

            Table_0 = 28,
            Table_1 = 29,
            Table_2 = 30,
            Table_3 = 31,

            Current0 = 32,
            Current0_CHA = 33,
            Current0_CHB = 34,
            Current1 = 36,
            Current1_CHA = 37,
            Current1_CHB = 38,

            Current0_GainCal = 40,
            Current0_CHA_GainCal = 41,
            Current0_CHB_GainCal = 42,
            Current1_GainCal = 44,
            Current1_CHA_GainCal = 45,
            Current1_CHB_GainCal = 46,

            Coulomb0_Low_Latch = 64,
            Coulomb0_High = 65,
            Coulomb0_Low_Latch_Reset = 66,

            Coulomb0_Charge_Low_Latch = 68,
            Coulomb0_Charge_High = 69,
            Coulomb0_DisCharge_Low_Latch = 70,
            Coulomb0_DisCharge_High = 71,
            Coulomb0_Charge_Threshold = 72,
            Coulomb0_DisCharge_Threshold = 73,

            Coulomb1_Low_Latch = 80,
            Coulomb1_High = 81,
            Coulomb1_Low_Latch_Reset = 82,
            Coulomb1_Charge_Low_Latch = 84,
            Coulomb1_Charge_High = 85,
            Coulomb1_DisCharge_Low_Latch = 86,
            Coulomb1_DisCharge_High = 87,
            Coulomb1_Charge_Threshold = 88,
            Coulomb1_DisCharge_Threshold = 89,

            /// <summary>
            /// read_voltage selects these by index 0 to 3; Voltage_2 has value 98, the same as
            /// Excitation_Control (0x62), so ToString of that value may print either name.
            /// </summary>
            Voltage_0 = 96,
            Voltage_1 = 97,
            Voltage_2 = 98,
            Voltage_3 = 99,

            Voltage_Gain_0 = 104,
            Voltage_Gain_1 = 105,
            Voltage_Gain_2 = 106,

            Voltage_Offset_0 = 112,
            Voltage_Offset_1 = 113,
            Voltage_Offset_2 = 114,

            Voltage_ChNC_Threshold = 123,

            ShuntTemperature0 = 128,
            ShuntTemperature1 = 132,

            /// <summary> Insulation </summary>
            REG_Resistance_RNeg = 160,
            /// <summary>
            /// read_isolation reaches this block by adding an offset of 0 to 5 to the RNeg address,
            /// so the six entries must stay consecutive in this order; for example Resistance
            /// Parallel is 160 + 4 = 164.
            /// </summary>
            REG_Resistance_RNeg_Uncertainty = 161,

            REG_Resistance_RPos = 162,
            REG_Resistance_RPos_Uncertainty = 163,

            REG_Resistance_RParallel = 164,
            REG_Resistance_RParallel_Uncertainty = 165,

            REG_Resistance_Effective_Leak_Point = 166,

            /// <summary>
            /// The same offset rule applies from the CNeg base: Capacitance Positive_Uncertainty is
            /// 176 + 3 = 179.
            /// </summary>
            REG_Capacitance_CNeg = 176,
            REG_Capacitance_CNeg_Uncertainty = 177,

            REG_Capacitance_CPos = 178,
            REG_Capacitance_CPos_Uncertainty = 179,

            REG_Capacitance_CParallel = 180,
            REG_Capacitance_CParallel_Uncertainty = 181,

            //Errors 182 -- 188
            REG_Insulation_Calculation_Status = 190,

            /// <summary>
            /// Reset is written with a fixed word by SIM.Reset, and Echo is written and read back
            /// by SIM.Ping.
            /// </summary>
            Error = 192,
            Reset = 193,
            Echo = 194,

            REG_Zref0 = 202,
            REG_Zref1 = 203,
            REG_Vleak = 204,
            REG_Zref2 = 205,
            REG_Zref3 = 206,

            REG_Isolation_State = 224,
            REG_Isolation_Resistance = 225,
            REG_Isolation_Capacitances = 226,
            REG_Voltages_PosNeg = 227,
            REG_Voltages_Battery = 228,
            REG_SIM100_ErrorFlags = 229,
            REG_MaximumWorkingVoltage = 240,
            /// <summary>
            /// This alias shares 240 with REG_MaximumWorkingVoltage, so both names address the same
            /// register.
            /// </summary>
            Maximum_Working_Voltage = REG_MaximumWorkingVoltage,

            /// <summary>
            /// Takes the excitation codes 0xDEADBE0F (negative), 0xDEADBE1F (off) and 0xDEADBE2F
            /// (positive).
            /// </summary>
            Excitation_Control = 0x62,
        }
    }
}
