// Stand-in for WMI (the System.Management assembly) off Windows. It answers
// "SELECT <properties> FROM Win32_Printer" with one object per printer installed on the stand-in
// machine, listed in printers.txt beside this assembly. Only the members the library calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query over the stand-in machine.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Each object holds the selected properties only, as WMI gives them.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!query.Success || !query.Groups[2].Value.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The WMI stand-in answers SELECT ... FROM Win32_Printer only: " + queryString);
            }

            List<string> selected = new List<string>();
            foreach (string property in query.Groups[1].Value.Split(','))
            {
                selected.Add(property.Trim());
            }

            List<ManagementObject> printers = new List<ManagementObject>();
            string machine = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "printers.txt");
            foreach (string line in File.ReadAllLines(machine))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                // name|driver|port|marker|printer type|driver version
                string[] fields = line.Split('|');
                Dictionary<string, object> all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", fields[0] }, { "DriverName", fields[1] }, { "PortName", fields[2] }
                };
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string property in selected)
                {
                    if (!all.ContainsKey(property))
                    {
                        throw new NotSupportedException("Win32_Printer has no property " + property + " on the stand-in machine.");
                    }
                    properties[property] = all[property];
                }
                printers.Add(new ManagementObject(properties));
            }

            return new ManagementObjectCollection(printers);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The objects a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    /// <summary>
    /// One WMI object and the properties the query selected.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!properties.ContainsKey(propertyName))
            {
                throw new ArgumentException("Not found", propertyName);
            }
            return properties[propertyName];
        }
    }
}
