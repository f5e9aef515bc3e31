// Stand-in for the FTDI D2XX driver wrapper (FTD2XX_NET.FTDI), not the driver itself.
// It offers one adapter with a fixed serial number and, behind it, a simulated SIM100 that
// keeps a register table. Frames are 's', an id byte, a length byte, then the body. A frame
// with the id 'v' is for the bootloader: it is answered with "ACK" and nothing is stored.
// Otherwise length 1 is a read request (16-bit little-endian address), answered with the
// address byte and the stored register bytes (four zeros if never written); any other length
// writes the address byte's register with the remaining bytes as sent. Register 240 holds two
// bytes and a write to it is answered like a read. Register 0xC1 takes commands: 0xDEADBE1F is
// answered with the address and the tenths of a second since the module started, most
// significant byte first, and 0x01234567 (reset) starts that count again. The excitation codes
// written to 0x62 switch the excitation and are not stored. Commands are not stored.
// As with a real adapter, only one handle at a time can have it open.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        const string serial_number = "SIMSTUB0";

        // The module's registers outlive a connection, as the module does.
        static readonly Dictionary<byte, byte[]> registers = new Dictionary<byte, byte[]>
        {
            { 1, Encoding.ASCII.GetBytes("SIM1") },
            { 2, new byte[] { (byte)'0', (byte)'0', 0, 0 } },
            { 5, Encoding.ASCII.GetBytes("1.0.") },
            { 6, Encoding.ASCII.GetBytes("0   ") },
            { 7, Encoding.ASCII.GetBytes("    ") },
            { 240, new byte[2] },
        };

        static readonly Stopwatch uptime = Stopwatch.StartNew();

        static FTDI holder;

        readonly List<byte> received = new List<byte>();
        readonly Queue<byte> answers = new Queue<byte>();

        public bool IsOpen { get; private set; }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist.Length > 0)
                devicelist[0] = new FT_DEVICE_INFO_NODE { SerialNumber = serial_number };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            return open(index == 0);
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return open(serialnumber == serial_number);
        }

        FT_STATUS open(bool found)
        {
            if (!found)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (holder != null && holder != this)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            holder = this;
            received.Clear();
            answers.Clear();
            IsOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            holder = null;
            IsOpen = false;
            return FT_STATUS.FT_OK;
        }

        FT_STATUS status()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(uint baudrate) { return status(); }

        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout) { return status(); }

        public FT_STATUS SetLatency(byte latency) { return status(); }

        public FT_STATUS GetModemStatus(ref byte modemstatus)
        {
            modemstatus = 0;
            return status();
        }

        public FT_STATUS Write(string datatowrite, int numbytestowrite, ref uint numbyteswritten)
        {
            return Write(Encoding.ASCII.GetBytes(datatowrite), numbytestowrite, ref numbyteswritten);
        }

        public FT_STATUS Write(byte[] datatowrite, int numbytestowrite, ref uint numbyteswritten)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            int count = Math.Min(numbytestowrite, datatowrite.Length);
            received.AddRange(datatowrite.Take(count));
            numbyteswritten = (uint)count;
            lock (registers)
                while (take_frame()) { }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Acts on the first whole frame received, if there is one, and removes it.
        /// </summary>
        bool take_frame()
        {
            if (received.Count < 3)
                return false;
            int length = received[2];
            int body = length == 1 ? 2 : Math.Max(length, 1);
            if (received.Count < 3 + body)
                return false;
            byte address = received[3];
            if (received[1] == (byte)'v')
                foreach (byte b in Encoding.ASCII.GetBytes("ACK"))
                    answers.Enqueue(b);
            else if (length == 1)
                answer(address, registers.TryGetValue(address, out byte[] stored) ? stored : new byte[4]);
            else
            {
                byte[] data = received.GetRange(4, body - 1).ToArray();
                uint code = data.Length == 4 ? (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]) : 0;
                if (address == 0xC1 && code == 0xDEADBE1F)
                    answer(address, BitConverter.GetBytes((uint)(uptime.ElapsedMilliseconds / 100)).Reverse());
                else if (address == 0xC1 && code == 0x01234567)
                    uptime.Restart();
                else if (address != 0xC1 && !(address == 0x62 && new uint[] { 0xDEADBE0F, 0xDEADBE1F, 0xDEADBE2F }.Contains(code)))
                {
                    registers[address] = data;
                    if (address == 240)
                        answer(address, data);
                }
            }
            received.RemoveRange(0, 3 + body);
            return true;
        }

        void answer(byte address, IEnumerable<byte> bytes)
        {
            answers.Enqueue(address);
            foreach (byte b in bytes)
                answers.Enqueue(b);
        }

        /// <summary>
        /// Returns what is queued, up to the number asked for; fewer bytes mean a timeout.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && numBytesRead < dataBuffer.Length && answers.Count > 0)
                dataBuffer[numBytesRead++] = answers.Dequeue();
            return FT_STATUS.FT_OK;
        }
    }
}
