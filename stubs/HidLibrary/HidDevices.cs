/* Stand-in for HidLibrary's HidDevices, which no package registry here serves. It finds the one
 * stand-in controller: the folder that the environment variable STANDIN_CONTROLLER names, plugged
 * in while its file "device" holds the vendor and product id in hex, such as "054C 0CE6". */
using System.Globalization;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vid, params int[] pids)
        {
            var devices = new List<HidDevice>();
            var folder = Environment.GetEnvironmentVariable("STANDIN_CONTROLLER");
            if (string.IsNullOrEmpty(folder))
                return devices;

            string[] ids;
            try
            {
                ids = File.ReadAllText(Path.Combine(folder, "device")).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                // Unplugged, or unplugged while being read.
                return devices;
            }

            if (ids.Length == 2
                && int.TryParse(ids[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int device_vid)
                && int.TryParse(ids[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int device_pid)
                && device_vid == vid && pids.Contains(device_pid))
            {
                devices.Add(new HidDevice(folder!, (uint)device_pid));
            }
            return devices;
        }
    }
}
