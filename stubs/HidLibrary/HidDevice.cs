/* Stand-in for HidLibrary's HidDevice, which no package registry here serves, and for the
 * controller behind it, since no controller is attached here. The controller is a folder:
 *   device     plugged in while it exists (see HidDevices); OpenDevice holds it open as the
 *              device's handle, until CloseDevice;
 *   input.bin  the input report it sends, report ID first, read anew for each report;
 *   output.bin written with each output report it gets, report ID first;
 *   flash.bin  its 2 MiB flash, loaded once and kept in memory, written back at reset. Without it
 *              the controller has no update protocol, and its feature reports fail.
 * The update protocol: a 0xF4 feature report is a command (command, address and length as
 * little-endian words at 16, 20 and 24, CRC-32 of bytes 0 to 59 at 60), or a payload chunk of up
 * to 63 bytes while data is received or sent; byte 1 of feature report 0xF5 is the status. */
namespace HidLibrary
{
    public class HidDevice
    {
        private const byte STATUS_IDLE = 0, STATUS_RECEIVING_DATA = 1, STATUS_SENDING_DATA = 3, STATUS_ERROR = 4;

        // Each controller's flash by folder, so that it outlives a reset or an unplug.
        private static readonly Dictionary<string, byte[]> flashes = new Dictionary<string, byte[]>();

        private readonly string folder;
        private readonly uint product_id;
        private readonly byte[]? flash;
        private readonly uint running_bank;
        private bool reset;
        private byte status = STATUS_IDLE;
        private uint receive_address, receive_left;
        private byte[] send_data = new byte[0];
        private int send_offset;
        private FileStream? handle;

        internal HidDevice(string folder, uint product_id)
        {
            this.folder = folder;
            this.product_id = product_id;
            var flash_path = Path.Combine(folder, "flash.bin");
            lock (flashes)
            {
                if (!flashes.TryGetValue(folder, out flash) && File.Exists(flash_path))
                    flashes[folder] = flash = File.ReadAllBytes(flash_path);
            }

            // It starts the bank whose info header holds the newest timestamp; blank headers
            // (0xFFFFFFFF) don't count, and bank 0 runs when neither has one.
            if (flash != null)
            {
                uint timestamp_0 = BitConverter.ToUInt32(flash, 0x10F000);
                uint timestamp_1 = BitConverter.ToUInt32(flash, 0x1FF000);
                if (timestamp_1 != 0xFFFFFFFF && (timestamp_0 == 0xFFFFFFFF || timestamp_1 > timestamp_0))
                    running_bank = 1;
            }
        }

        public bool MonitorDeviceEvents { get; set; }

        public nint ReadHandle => IntPtr.Zero;

        // A reset drops the controller off the bus: the next enumeration finds it anew.
        public bool IsConnected => !reset && File.Exists(Path.Combine(folder, "device"));

        public void OpenDevice()
        {
            try
            {
                handle = new FileStream(Path.Combine(folder, "device"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException)
            {
                // Unplugged since it was found: nothing to open.
            }
        }

        public void CloseDevice()
        {
            handle?.Dispose();
            handle = null;
        }

        public HidReport CreateReport()
        {
            return new HidReport();
        }

        /// <summary>
        /// A report comes every 4 ms while input.bin holds one; otherwise null after the timeout.
        /// </summary>
        public HidReport? ReadReport(int timeout)
        {
            if (!IsConnected)
                return null;

            Thread.Sleep(Math.Min(4, timeout));
            var input_path = Path.Combine(folder, "input.bin");
            var bytes = File.Exists(input_path) ? File.ReadAllBytes(input_path) : new byte[0];
            if (bytes.Length == 0)
            {
                Thread.Sleep(Math.Max(0, timeout - 4));
                return null;
            }
            return new HidReport { ReportId = bytes[0], Data = bytes.Skip(1).ToArray() };
        }

        public bool WriteReport(HidReport report, int timeout)
        {
            if (!IsConnected)
                return false;

            File.WriteAllBytes(Path.Combine(folder, "output.bin"), new[] { report.ReportId }.Concat(report.Data).ToArray());
            return true;
        }

        public bool WriteFeatureData(byte[] data)
        {
            if (!IsConnected || flash == null || data.Length != 64 || data[0] != 0xF4)
                return false;

            if (status == STATUS_RECEIVING_DATA)
            {
                uint count = Math.Min(receive_left, 63);
                Array.Copy(data, 1, flash, receive_address, count);
                receive_address += count;
                receive_left -= count;
                if (receive_left == 0)
                    status = STATUS_IDLE;
            }
            else
            {
                status = RunCommand(data, flash);
            }
            return true;
        }

        public bool ReadFeatureData(out byte[] data, byte reportId)
        {
            data = new byte[64];
            data[0] = reportId;
            if (!IsConnected || flash == null)
                return false;

            if (reportId == 0xF5)
            {
                data[1] = status;
                return true;
            }
            if (reportId != 0xF4 || status != STATUS_SENDING_DATA)
                return false;

            int count = Math.Min(send_data.Length - send_offset, 63);
            Array.Copy(send_data, send_offset, data, 1, count);
            send_offset += count;
            if (send_offset == send_data.Length)
                status = STATUS_IDLE;
            return true;
        }

        /// <returns>The status that the command leaves.</returns>
        private byte RunCommand(byte[] data, byte[] flash)
        {
            if (Crc32(data, 60) != BitConverter.ToUInt32(data, 60))
                return STATUS_ERROR;

            uint command = BitConverter.ToUInt32(data, 16);
            uint address = BitConverter.ToUInt32(data, 20);
            uint length = BitConverter.ToUInt32(data, 24);
            bool in_flash = (ulong)address + length <= (ulong)flash.Length;
            switch (command)
            {
                case 0xAA when in_flash: // read flash
                    var read = new byte[length];
                    Array.Copy(flash, address, read, 0, length);
                    return Send(read);
                case 0xAB when in_flash: // write flash
                    receive_address = address;
                    receive_left = length;
                    return length == 0 ? STATUS_IDLE : STATUS_RECEIVING_DATA;
                case 0xAC when in_flash: // erase flash
                    for (uint i = address; i < address + length; i++)
                        flash[i] = 0xFF;
                    return STATUS_IDLE;
                case 0xB0: // reset
                    File.WriteAllBytes(Path.Combine(folder, "flash.bin"), flash);
                    reset = true;
                    return STATUS_IDLE;
                case 0xB1: // info
                    var info = new byte[512];
                    BitConverter.GetBytes(product_id).CopyTo(info, 4);
                    BitConverter.GetBytes(running_bank).CopyTo(info, 12);
                    return Send(info);
                default:
                    return STATUS_ERROR;
            }
        }

        private byte Send(byte[] payload)
        {
            send_data = payload;
            send_offset = 0;
            return payload.Length == 0 ? STATUS_IDLE : STATUS_SENDING_DATA;
        }

        // CRC-32 (IEEE, reflected, polynomial 0xEDB88320), one bit at a time.
        private static uint Crc32(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
