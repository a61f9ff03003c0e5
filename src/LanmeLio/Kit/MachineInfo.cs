using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// What the PC is: maker, model, form and Windows version. Never a serial number: the privacy text promises that,
    /// so no query here selects one.
    /// </summary>
    internal sealed class MachineInfo
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        /// <summary>Win32_ComputerSystemProduct.Name, often the maker's product code (e.g. "81Y4").</summary>
        public string ProductCode { get; set; }
        /// <summary>Win32_ComputerSystemProduct.Version, where some makers put the marketing name.</summary>
        public string ProductVersion { get; set; }
        public string Family { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        /// <summary>0 when unknown.</summary>
        public int OsBuild { get; set; }
        /// <summary>"23H2" and the like; null on Windows versions older than 20H2, which lack the value.</summary>
        public string OsDisplayVersion { get; set; }

        /// <summary>
        /// True for the names hypervisors give their guests. Hyper-V guests are "Microsoft Corporation" /
        /// "Virtual Machine", which is why a Microsoft maker alone (Surface) does not count.
        /// </summary>
        public bool IsVirtualMachine
        {
            get
            {
                string maker = (Manufacturer ?? "").Trim().ToLowerInvariant();
                string model = (Model ?? "").Trim().ToLowerInvariant();
                string both = maker + " " + model;
                if (model.Contains("virtual machine")) { return true; }
                if (both.Contains("vmware") || both.Contains("virtualbox") || maker.Contains("innotek")) { return true; }
                if (both.Contains("qemu") || both.Contains("kvm") || both.Contains("bochs")) { return true; }
                // Xen reports maker "Xen" and model "HVM domU"; "xen" inside other words must not count.
                if (maker == "xen" || maker.StartsWith("xen ", StringComparison.Ordinal) || model.Contains("hvm domu")) { return true; }
                return both.Contains("parallels");
            }
        }

        /// <summary>Reads what WMI and the registry give; a source that fails leaves its fields empty. Never null.</summary>
        public static MachineInfo Collect()
        {
            MachineInfo m = new MachineInfo();

            foreach (Dictionary<string, object> row in Wmi.Query("SELECT Manufacturer, Model, SystemFamily, PCSystemType FROM Win32_ComputerSystem"))
            {
                m.Manufacturer = Clean(Wmi.Str(row, "Manufacturer"));
                m.Model = Clean(Wmi.Str(row, "Model"));
                m.Family = Clean(Wmi.Str(row, "SystemFamily"));
                // 2 is Mobile.
                if (Wmi.Long(row, "PCSystemType") == 2) { m.IsLaptop = true; }
                break;
            }

            foreach (Dictionary<string, object> row in Wmi.Query("SELECT Name, Version FROM Win32_ComputerSystemProduct"))
            {
                m.ProductCode = Clean(Wmi.Str(row, "Name"));
                m.ProductVersion = Clean(Wmi.Str(row, "Version"));
                break;
            }

            // Portable, laptop, notebook, hand held, sub notebook, tablet, convertible, detachable.
            long[] portable = { 8, 9, 10, 11, 14, 30, 31, 32 };
            foreach (Dictionary<string, object> row in Wmi.Query("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            {
                foreach (long t in Wmi.Longs(row, "ChassisTypes"))
                {
                    if (Array.IndexOf(portable, t) >= 0) { m.IsLaptop = true; }
                }
            }

            m.HasBattery = Wmi.Query("SELECT DeviceID FROM Win32_Battery").Count > 0;

            foreach (Dictionary<string, object> row in Wmi.Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
            {
                m.OsName = Clean(Wmi.Str(row, "Caption"));
                int build;
                if (int.TryParse(Wmi.Str(row, "BuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build)) { m.OsBuild = build; }
                break;
            }

            m.OsDisplayVersion = ReadDisplayVersion();
            return m;
        }

        private static string ReadDisplayVersion()
        {
            try
            {
                // The 64-bit view, so a 32-bit process on 64-bit Windows reads the same key as Windows itself.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return key == null ? null : Clean(key.GetValue("DisplayVersion") as string);
                }
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>Trimmed; blank reads as null.</summary>
        private static string Clean(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
    }
}
