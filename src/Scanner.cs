/*
 * Builds a ScanResult snapshot of the machine's physical disks and volumes. Scan lists disks from
 * the Storage WMI namespace, falling back to Win32_DiskDrive, marks them as virtual on a virtual
 * machine, attaches volumes, sorts, then opens each disk for health data, and when elevated adds
 * Windows' reliability counters. The order matters: volumes need the drive list to attach to, and
 * sorting needs the HoldsWindows flag that volume mapping sets. A failure on one disk is logged
 * and marked on that drive without stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using LanmeLio.Kit;
using Microsoft.Win32.SafeHandles;

namespace LanmeLio.DiskHealth
{
    internal static class Scanner
    {
        /// <summary>
        /// Used both for the drive list and for the reliability counters.
        /// </summary>
        private const string StorageNs = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// Errors while reading the identity give false, so the scan falls back to the non-elevated
        /// path.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (System.Security.SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static ScanResult Scan()
        {
            ScanResult result = new ScanResult();
            result.Elevated = IsElevated();
            result.Machine = MachineInfo.Collect();
            ReadDrives(result);
            // Inside a virtual machine, every non-USB disk gets the hint; Drive.IsVirtual still
            // ignores it for a disk that returns health data.
            if (result.Machine != null && result.Machine.IsVirtualMachine)
            {
                foreach (Drive d in result.Drives) { d.VirtualHint = !d.IsUsb; }
            }
            ReadVolumes(result);
            SortDrives(result.Drives);

            foreach (Drive d in result.Drives)
            {
                try { ReadHealth(d, result.Elevated); }
                catch (Exception ex)
                {
                    // Out of memory is rethrown; any other error marks only this drive as
                    // unreadable and the loop moves on to the next one.
                    if (ex is OutOfMemoryException) { throw; }
                    KitProgram.LogError(ex);
                    d.OpenFailed = true;
                }
            }
            if (result.Elevated) { ReadReliability(result); }
            return result;
        }

        /// <summary>
        /// The order every consumer relies on: the Windows disk first, then the other internal disks, then USB,
        /// removable and card drives, each group by disk number.
        /// </summary>
        public static void SortDrives(List<Drive> drives)
        {
            // Group key: 0 for the disk holding Windows, even on USB, 1 for other internal disks,
            // 2 for USB, removable or card drives. Example: disk 0 data, disk 1 Windows, disk 2
            // USB sorts as 1, 0, 2.
            List<Drive> ordered = drives.OrderBy(d => d.HoldsWindows ? 0 : (d.IsUsb || d.Removable || d.IsCard) ? 2 : 1)
                .ThenBy(d => d.Number).ToList();
            // Refilling the same list keeps the caller's reference valid, since ScanResult.Drives
            // has no public setter.
            drives.Clear();
            drives.AddRange(ordered);
        }

        /// <summary>
        /// Returns null for blank input. Example: "SanDisk Cruzer Blade USB Device" becomes
        /// "SanDisk Cruzer Blade"; 11 and 17 are the lengths of the two suffixes including their
        /// leading space.
        /// </summary>
        private static string CleanModel(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return null; }
            s = s.Trim();
            // USB enclosures report models like "SanDisk Cruzer Blade USB Device". Real names carry single spaces.
            if (s.EndsWith(" USB Device", StringComparison.OrdinalIgnoreCase)) { s = s.Substring(0, s.Length - 11).Trim(); }
            if (s.EndsWith(" SCSI Disk Device", StringComparison.OrdinalIgnoreCase)) { s = s.Substring(0, s.Length - 17).Trim(); }
            // A single Replace pass can leave doubles: four spaces become two, and only the next
            // pass makes one.
            while (s.Contains("  ")) { s = s.Replace("  ", " "); }
            return s;
        }

        private static void ReadDrives(ScanResult r)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(StorageNs,
                "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus, OperationalStatus, SpindleSpeed, FirmwareVersion FROM MSFT_PhysicalDisk", 20000);
            foreach (Dictionary<string, object> row in rows)
            {
                int n;
                // DeviceId is the disk number as text; rows that are not a non-negative integer
                // are dropped, and for a repeated number the first row wins.
                if (!int.TryParse(Wmi.Str(row, "DeviceId"), out n) || n < 0) { continue; }
                if (r.Drives.Any(x => x.Number == n)) { continue; }

                Drive d = new Drive();
                d.Number = n;
                d.Model = CleanModel(Wmi.Str(row, "FriendlyName"));
                d.Firmware = Wmi.Str(row, "FirmwareVersion");
                d.SizeBytes = Wmi.Long(row, "Size") ?? 0;
                d.BusType = (int)(Wmi.Long(row, "BusType") ?? 0);
                d.MediaType = (int)(Wmi.Long(row, "MediaType") ?? 0);
                long? rpm = Wmi.Long(row, "SpindleSpeed");
                // Values outside 0 to 99999 leave Rpm null, the same as a drive that does not
                // report a speed.
                if (rpm.HasValue && rpm.Value >= 0 && rpm.Value < 100000) { d.Rpm = rpm.Value; }
                // A missing status becomes -1, the unknown value Drive starts with.
                d.HealthStatus = (int)(Wmi.Long(row, "HealthStatus") ?? -1);
                // OperationalStatus is an array; 3 or 5 anywhere in it sets the matching flag.
                long[] ops = Wmi.Longs(row, "OperationalStatus");
                d.OperationalDegraded = Array.IndexOf(ops, 3L) >= 0;
                d.OperationalPredictiveFailure = Array.IndexOf(ops, 5L) >= 0;
                r.Drives.Add(d);
            }

            // The fallback runs only when the storage namespace returned no usable disk at all.
            if (r.Drives.Count > 0) { r.Drives.Sort(delegate(Drive a, Drive b) { return a.Number.CompareTo(b.Number); }); return; }

            // The storage stack gave nothing (an old Windows, or WMI out of sync), so fall back to the WMI CIM classes.
            r.StorageWmiMissing = true;
            // This class gives no health status, firmware or media type, so those fields keep
            // their defaults and are left for ReadHealth to fill where it can.
            foreach (Dictionary<string, object> row in Wmi.Query("SELECT Index, Model, Size, InterfaceType FROM Win32_DiskDrive"))
            {
                long? idx = Wmi.Long(row, "Index");
                if (idx == null || r.Drives.Any(x => x.Number == idx.Value)) { continue; }
                Drive d = new Drive();
                d.Number = (int)idx.Value;
                d.Model = CleanModel(Wmi.Str(row, "Model"));
                d.SizeBytes = Wmi.Long(row, "Size") ?? 0;
                string iface = (Wmi.Str(row, "InterfaceType") ?? "").ToUpperInvariant();
                // 7 is the value Drive.IsUsb checks, and 11 is shown as SATA; any other interface
                // keeps bus type 0, which makes ReadHealth ask the device descriptor and try the
                // NVMe log.
                if (iface == "USB") { d.BusType = 7; }
                else if (iface == "IDE") { d.BusType = 11; }
                r.Drives.Add(d);
            }
            r.Drives.Sort(delegate(Drive a, Drive b) { return a.Number.CompareTo(b.Number); });
        }

        /// <summary>
        /// Collects the ready fixed and removable volumes and traces each to its physical disk through DiskIo.VolumeDisks,
        /// with the WMI LogicalDiskToPartition join as the fallback.
        /// </summary>
        private static void ReadVolumes(ScanResult r)
        {
            // Root of the Windows folder, for example "C:\", the same form as DriveInfo.Name, so
            // the two can be compared directly.
            string windows = null;
            try { windows = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); }
            catch (ArgumentException) { }

            // Built lazily on the first volume DiskIo cannot trace, then reused for the rest.
            Dictionary<string, int> viaWmi = null;
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                // Network, optical and other drive types are skipped.
                if (info.DriveType != DriveType.Fixed && info.DriveType != DriveType.Removable) { continue; }
                Volume v = new Volume();
                try
                {
                    // Reading the ready state and sizes can throw for a card reader with no card
                    // or a locked volume; such volumes are skipped.
                    if (!info.IsReady) { continue; }
                    v.SizeBytes = info.TotalSize;
                    v.FreeBytes = info.TotalFreeSpace;
                    v.Label = info.VolumeLabel;
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                if (v.SizeBytes <= 0) { continue; }

                // "D:\" gives "D".
                v.Letter = info.Name.Substring(0, 1).ToUpperInvariant();
                v.IsRemovable = info.DriveType == DriveType.Removable;
                v.IsWindows = windows != null && string.Equals(info.Name, windows, StringComparison.OrdinalIgnoreCase);
                int[] disks = DiskIo.VolumeDisks(v.Letter);
                // Only the first listed disk is used, so a volume spread over several disks is
                // attached to the first one.
                v.DiskNumber = disks.Length > 0 ? disks[0] : -1;
                if (v.DiskNumber < 0)
                {
                    if (viaWmi == null) { viaWmi = PartitionMap(); }
                    int n;
                    if (viaWmi.TryGetValue(v.Letter, out n)) { v.DiskNumber = n; }
                }
                r.Volumes.Add(v);

                // A DiskNumber of -1 matches no drive, because ReadDrives never keeps a negative
                // number; such a volume stays only in the result's own list.
                Drive owner = r.Drives.FirstOrDefault(x => x.Number == v.DiskNumber);
                if (owner != null)
                {
                    owner.Volumes.Add(v);
                    // SortDrives relies on this flag to put the Windows disk first.
                    if (v.IsWindows) { owner.HoldsWindows = true; }
                }
            }
        }

        /// <summary>Volume letter (upper case) to physical disk number.</summary>
        private static Dictionary<string, int> PartitionMap()
        {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Antecedent text contains a reference like "Disk #1, Partition #0" and Dependent one
            // like DeviceID="C:"; a row lacking either is ignored, and a repeated letter keeps the
            // last disk seen.
            Regex diskRef = new Regex(@"Disk #(\d+)");
            Regex letterRef = new Regex(@"DeviceID=""([A-Za-z]):""");
            foreach (Dictionary<string, object> row in Wmi.Query("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
            {
                Match m1 = diskRef.Match(Wmi.Str(row, "Antecedent") ?? "");
                Match m2 = letterRef.Match(Wmi.Str(row, "Dependent") ?? "");
                if (m1.Success && m2.Success) { map[m2.Groups[1].Value.ToUpperInvariant()] = int.Parse(m1.Groups[1].Value); }
            }
            return map;
        }

        private static void ReadHealth(Drive d, bool elevated)
        {
            int error;
            // First pass: opened with the flag false and run for every drive; the second handle
            // below, opened with true, is tried only when elevated.
            using (SafeFileHandle h = DiskIo.OpenDisk(d.Number, false, out error))
            {
                if (h == null) { d.OpenFailed = true; }
                else
                {
                    // Descriptor values only fill gaps, so what WMI reported for bus and model
                    // takes precedence.
                    if (d.BusType == 0 || string.IsNullOrEmpty(d.Model))
                    {
                        int bus; bool removable; string fw;
                        if (DiskIo.ReadDeviceDescriptor(h, out bus, out removable, out fw))
                        {
                            if (d.BusType == 0) { d.BusType = bus; }
                            d.Removable = removable;
                            if (string.IsNullOrEmpty(d.Model)) { d.Model = CleanModel(fw); }
                        }
                    }
                    if (d.MediaType == 0)
                    {
                        bool? penalty = DiskIo.ReadSeekPenalty(h);
                        // A seek penalty means a hard disk (3), none means an SSD (4), the codes
                        // Drive.IsHdd and IsSsd test.
                        if (penalty.HasValue) { d.MediaType = penalty.Value ? 3 : 4; }
                    }
                    d.Temperature = DiskIo.ReadTemperature(h);
                    // Try the NVMe health log also when the bus type is unknown.
                    bool tryNvme = d.BusType == 0x11 || d.BusType == 0;
                    if (tryNvme) { d.Nvme = DiskIo.ReadNvmeHealth(h); }
                    // The ATA path runs for every drive except a confirmed NVMe one; an NVMe drive
                    // whose log read failed gets no ATA attempt.
                    if (d.Nvme == null && d.BusType != 0x11) { ReadAta(d, h); }
                }
            }

            // Without elevation the drive keeps whatever the first handle gave.
            if (!elevated) { return; }
            using (SafeFileHandle h = DiskIo.OpenDisk(d.Number, true, out error))
            {
                if (h == null) { return; }
                // Second chance for the NVMe log with the other handle.
                if (d.BusType == 0x11 && d.Nvme == null) { d.Nvme = DiskIo.ReadNvmeHealth(h); }
                // NVMe drives never reach the SMART commands below.
                if (d.Nvme != null || d.BusType == 0x11) { return; }
                if (d.Attributes == null)
                {
                    // D0h is the SMART READ DATA feature; the attribute page is read here only if
                    // the first pass found none.
                    List<SmartAttribute> attrs = DiskIo.ParseAttributes(DiskIo.SmartRead(h, 0xD0, d.Number));
                    if (attrs.Count > 0) { d.Attributes = attrs; }
                }
                if (d.Attributes != null)
                {
                    // D1h is SMART READ THRESHOLDS; thresholds are matched by attribute id, and
                    // attributes without a match keep a null threshold.
                    Dictionary<int, int> thresholds = DiskIo.ParseThresholds(DiskIo.SmartRead(h, 0xD1, d.Number));
                    foreach (SmartAttribute a in d.Attributes)
                    {
                        int t;
                        if (thresholds.TryGetValue(a.Id, out t)) { a.Threshold = t; }
                    }
                    // True only when the threshold page yielded at least one entry.
                    d.ThresholdsRead = thresholds.Count > 0;
                }
                if (d.Stats == null) { d.Stats = DiskIo.ReadDeviceStatistics(h); }
            }
        }

        private static void ReadAta(Drive d, SafeFileHandle h)
        {
            bool? predict;
            // One call gives both the attribute list and the drive's own failure prediction; an
            // empty list leaves Attributes null so Drive.Source does not count it as ATA data.
            List<SmartAttribute> attrs = DiskIo.ReadPredictFailure(h, out predict);
            d.PredictFailure = predict;
            if (attrs != null && attrs.Count > 0) { d.Attributes = attrs; }
            d.Stats = DiskIo.ReadDeviceStatistics(h);
            byte[] ident = DiskIo.ReadAtaIdentify(h);
            // IDENTIFY DEVICE data is 256 words; byte 434 is word 217, the nominal media rotation
            // rate, and byte 336 is word 168, whose low four bits give the form factor.
            if (ident != null && ident.Length >= 512)
            {
                ushort rate = BitConverter.ToUInt16(ident, 434);
                // Rate 1 means non-rotating, so Rpm 0; 0x0401 to 0xFFFE is the speed itself, for
                // example 7200 (0x1C20); any other value leaves Rpm as WMI set it.
                if (rate == 0x0001) { d.Rpm = 0; }
                else if (rate >= 0x0401 && rate < 0xFFFF) { d.Rpm = rate; }
                d.FormFactor = BitConverter.ToUInt16(ident, 336) & 0x0F;
                // Media type is derived from the speed only when nothing earlier set it.
                if (d.MediaType == 0 && d.Rpm.HasValue) { d.MediaType = d.Rpm.Value == 0 ? 4 : 3; }
            }
        }

        /// <summary>
        /// Reads the MSFT_StorageReliabilityCounter related to each physical disk. Any WMI failure just leaves the
        /// counters out.
        /// </summary>
        private static void ReadReliability(ScanResult r)
        {
            // Every ManagementException, COM, access or invalid operation error below is
            // swallowed, so drives simply keep a null Reliability.
            try
            {
                ManagementScope scope = new ManagementScope(StorageNs);
                EnumerationOptions opt = new EnumerationOptions();
                opt.Timeout = TimeSpan.FromSeconds(20);
                // A forward-only, immediately returning enumeration with a 20 second timeout per
                // wait.
                opt.ReturnImmediately = true;
                opt.Rewindable = false;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT ObjectId, DeviceId FROM MSFT_PhysicalDisk"), opt))
                using (ManagementObjectCollection disks = s.Get())
                {
                    foreach (ManagementObject dk in disks)
                    {
                        using (dk)
                        {
                            int n;
                            // Disks whose number is unparsable or not in the drive list are
                            // skipped.
                            if (!int.TryParse(Convert.ToString(dk["DeviceId"]), out n)) { continue; }
                            Drive d = r.Drives.FirstOrDefault(x => x.Number == n);
                            if (d == null) { continue; }
                            // Only the first related counter object is used; the break ends the
                            // loop after it.
                            using (ManagementObjectCollection rels = dk.GetRelated("MSFT_StorageReliabilityCounter"))
                            {
                                foreach (ManagementObject rel in rels)
                                {
                                    using (rel)
                                    {
                                        Reliability rl = new Reliability();
                                        rl.Temperature = L(rel, "Temperature");
                                        rl.TemperatureMax = L(rel, "TemperatureMax");
                                        rl.Wear = L(rel, "Wear");
                                        rl.PowerOnHours = L(rel, "PowerOnHours");
                                        rl.ReadErrorsUncorrected = L(rel, "ReadErrorsUncorrected");
                                        rl.WriteErrorsUncorrected = L(rel, "WriteErrorsUncorrected");
                                        rl.ReadErrorsTotal = L(rel, "ReadErrorsTotal");
                                        rl.WriteErrorsTotal = L(rel, "WriteErrorsTotal");
                                        rl.StartStopCycles = L(rel, "StartStopCycleCount");
                                        rl.LoadUnloadCycles = L(rel, "LoadUnloadCycleCount");
                                        d.Reliability = rl;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (ManagementException) { }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Returns null for a missing or null property and for any value that cannot be converted,
        /// such as an unsigned value above long.MaxValue, which throws OverflowException.
        /// </summary>
        private static long? L(ManagementBaseObject o, string name)
        {
            try
            {
                object v = o[name];
                return v == null ? null : (long?)Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch (ManagementException) { return null; }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }
    }
}
