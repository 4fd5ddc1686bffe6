using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace LanmeLio.Space
{
    // WMI queries as plain dictionaries, one per instance.
    internal static class Wmi
    {
        // An empty list where the namespace or class is missing (older Windows) or WMI is
        // unavailable.
        public static List<Dictionary<string, object>> Query(string scope, string query, int timeoutMs)
        {
            var rows = new List<Dictionary<string, object>>();
            try
            {
                var options = new EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(timeoutMs), ReturnImmediately = true };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject o in found)
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                        o.Dispose();
                    }
                }
            }
            catch (ManagementException) { }
            catch (COMException) { }
            catch (UnauthorizedAccessException) { }
            return rows;
        }

        public static string Str(Dictionary<string, object> row, string name)
        {
            object v;
            return row.TryGetValue(name, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v;
            if (!row.TryGetValue(name, out v) || v == null) return null;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }
    }
}
