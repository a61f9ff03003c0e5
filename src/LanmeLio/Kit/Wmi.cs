using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries flattened into plain rows, so callers never touch System.Management objects and never see a WMI
    /// failure: a broken repository, a missing namespace or a time-out all read as "no rows".
    /// </summary>
    internal static class Wmi
    {
        private const string DefaultNs = @"root\cimv2";

        /// <summary>A query in root\cimv2 with a 10-second time-out.</summary>
        public static List<Dictionary<string, object>> Query(string wql)
        {
            return Query(DefaultNs, wql, 10000);
        }

        /// <summary>
        /// One row per object, every property it returned, names compared case-insensitively. Empty when WMI fails.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string ns, string wql, int timeoutMs)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            try
            {
                ManagementScope scope = new ManagementScope(ns);
                // Forward-only and semisynchronous: each object is read once, so WMI need not keep them all.
                EnumerationOptions options = new EnumerationOptions
                {
                    Timeout = TimeSpan.FromMilliseconds(timeoutMs),
                    ReturnImmediately = true,
                    Rewindable = false
                };
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject o in collection)
                    {
                        using (o)
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in o.Properties) { row[p.Name] = p.Value; }
                            rows.Add(row);
                        }
                    }
                }
            }
            // Rows read before the failure are dropped too, so a caller never works from half an answer.
            catch (ManagementException) { rows.Clear(); }
            catch (COMException) { rows.Clear(); }
            catch (UnauthorizedAccessException) { rows.Clear(); }
            catch (TimeoutException) { rows.Clear(); }
            return rows;
        }

        /// <summary>The value as an invariant string; null when the property is absent or null.</summary>
        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Null when the property is absent, null, not a number or outside the long range.</summary>
        public static long? Long(Dictionary<string, object> row, string name)
        {
            return ToLong(Get(row, name));
        }

        /// <summary>
        /// An array property's elements as longs, a scalar as one element, absent as an empty array; never null, so
        /// callers can search it directly. Elements that are not numbers are left out.
        /// </summary>
        public static long[] Longs(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            List<long> list = new List<long>();
            Array array = v as Array;
            if (array != null)
            {
                foreach (object item in array)
                {
                    long? n = ToLong(item);
                    if (n.HasValue) { list.Add(n.Value); }
                }
            }
            else
            {
                long? n = ToLong(v);
                if (n.HasValue) { list.Add(n.Value); }
            }
            return list.ToArray();
        }

        private static object Get(Dictionary<string, object> row, string name)
        {
            object v;
            if (row == null || name == null || !row.TryGetValue(name, out v)) { return null; }
            return v;
        }

        private static long? ToLong(object v)
        {
            // An array would otherwise reach Convert and throw InvalidCastException; it is not one number.
            if (v == null || v is Array) { return null; }
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }
    }
}
