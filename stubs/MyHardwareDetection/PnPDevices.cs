// Stand-in for the PnP hardware detection library that MyBundleSettings loads at run time (the real
// one enumerates Windows PnP devices). It reads the PCI devices that Linux lists under
// /sys/bus/pci/devices, or under the folder named by MY_PCI_DEVICES_PATH, and names the Intel ones
// the way Windows names PCI hardware ids.
using System;
using System.Collections.Generic;
using System.IO;

namespace MyHardwareDetection
{
    public static class PnPDevices
    {
        public static List<string> GetAllIntelDeviceIDs()
        {
            string root = Environment.GetEnvironmentVariable("MY_PCI_DEVICES_PATH") ?? "/sys/bus/pci/devices";
            List<string> ids = new List<string>();
            if (!Directory.Exists(root))
            {
                return ids;
            }
            foreach (string device in Directory.GetFileSystemEntries(root))
            {
                if (ReadId(device, "vendor") != "8086")
                {
                    continue;
                }
                ids.Add("PCI\\VEN_8086&DEV_" + ReadId(device, "device")
                    + "&SUBSYS_" + ReadId(device, "subsystem_device") + ReadId(device, "subsystem_vendor"));
            }
            return ids;
        }

        /// <summary>
        /// A sysfs id such as "0x8086" as four upper-case hex digits.
        /// </summary>
        private static string ReadId(string device, string name)
        {
            string path = Path.Combine(device, name);
            if (!File.Exists(path))
            {
                return "0000";
            }
            string text = File.ReadAllText(path).Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            return text.ToUpperInvariant().PadLeft(4, '0');
        }
    }
}
