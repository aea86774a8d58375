// Stand-in for Windows Management Instrumentation (System.Management). Mono's System.Management
// throws NotImplementedException, so Storage's machine check could never pass. Only the members
// Storage calls are here: "SELECT * FROM Win32_BIOS" gives one row read from this machine's DMI
// data (or /etc/machine-id), none when neither can be read; any other query gives no rows.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string mQuery;

        public ManagementObjectSearcher(string queryString)
        {
            mQuery = queryString;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection rows = new ManagementObjectCollection();
            string serial = ReadFirst("", "/sys/class/dmi/id/product_serial", "/etc/machine-id");
            // Nothing to identify the machine by: no row, as WMI with nothing to report.
            if (serial.Length > 0 && string.Equals(mQuery.Trim(), "SELECT * FROM Win32_BIOS", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject bios = new ManagementObject();
                bios["Manufacturer"] = ReadFirst("unknown", "/sys/class/dmi/id/bios_vendor");
                bios["SerialNumber"] = serial;
                rows.Add(bios);
            }
            return rows;
        }

        /// <summary>Nothing is held outside managed memory here.</summary>
        public void Dispose()
        {
        }

        private static string ReadFirst(string fallback, params string[] paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    string text = File.ReadAllText(path).Trim();
                    if (text.Length > 0) return text;
                }
                catch (Exception) { }
            }
            return fallback;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> mProperties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { object value; return mProperties.TryGetValue(propertyName, out value) ? value : null; }
            set { mProperties[propertyName] = value; }
        }
    }
}
