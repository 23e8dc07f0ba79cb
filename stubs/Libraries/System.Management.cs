// Stand-in for System.Management (WMI), whose package throws off Windows: a searcher that answers
// the WMI classes the library queries from this machine's own records, and gives no object where
// there is no such record.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property gives null here, where the real ManagementBaseObject indexer throws
        /// ManagementException.
        /// </summary>
        public object? this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out var value) ? value : null; }
        }
    }

    public class ManagementObjectCollection : Collection<ManagementObject>
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            // Only the class name is kept. WHERE clauses and selected properties are ignored,
            // unlike a real WMI query.
            _className = Regex.Match(queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            var result = new ManagementObjectCollection();
            var (property, value) = _className.ToUpperInvariant() switch
            {
                "WIN32_OPERATINGSYSTEM" => ("Caption", ReadOsName()),
                "WIN32_COMPUTERSYSTEMPRODUCT" => ("UUID", ReadRecord("/sys/class/dmi/id/product_uuid")),
                "WIN32_BIOS" => ("SerialNumber", ReadRecord("/sys/class/dmi/id/product_serial")),
                _ => ("", null)
            };
            if (value != null)
                result.Add(new ManagementObject(new Dictionary<string, object> { [property] = value }));
            return result;
        }

        private static string? ReadOsName()
        {
            string? line = ReadRecord("/etc/os-release")?.Split('\n').FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
            return line?.Substring("PRETTY_NAME=".Length).Trim('"');
        }

        private static string? ReadRecord(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
