using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
    /// <summary>
    /// One physical disk with everything the dashboard shows about it. The health data may come from the NVMe health
    /// log, from the ATA SMART attribute page, or from nothing at all, since a virtual disk, several USB enclosures
    /// and anything behind a RAID controller do not answer either of them.
    /// </summary>
    internal sealed class Drive
    {
        public Drive()
        {
            // Volumes and Notes are never null; Nvme, Attributes, Stats and Reliability stay null
            // until something is read.
            Volumes = new List<Volume>();
            Notes = new List<string>();
            // Starts at -1 (unknown), so a drive missing from MSFT_PhysicalDisk never reads as
            // Healthy, which is 0.
            HealthStatus = -1;
        }

        public int Number { get; set; }
        public string Model { get; set; }
        public string Firmware { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Bus code as InterfaceText names it; 0 means not yet known, which makes ReadHealth ask
        /// the device descriptor and try the NVMe log.
        /// </summary>
        public int BusType { get; set; }
        /// <summary>
        /// 3 is a hard disk, 4 an SSD and 5 storage class memory; 0 means unknown and is filled
        /// from the seek penalty or the IDENTIFY rotation rate.
        /// </summary>
        public int MediaType { get; set; }
        /// <summary>0 for an SSD, null when the drive does not say.</summary>
        public long? Rpm { get; set; }
        /// <summary>MSFT_DiskHealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy, -1 unknown.</summary>
        public int HealthStatus { get; set; }
        /// <summary>MSFT_DiskOperationalStatus 3, Windows considers it degraded.</summary>
        public bool OperationalDegraded { get; set; }
        /// <summary>MSFT_DiskOperationalStatus 5, the drive is predicting a failure.</summary>
        public bool OperationalPredictiveFailure { get; set; }
        public bool HoldsWindows { get; set; }
        public bool Removable { get; set; }
        /// <summary>
        /// Low four bits of the ATA IDENTIFY word at byte offset 336; stays 0 when IDENTIFY was not
        /// read.
        /// </summary>
        public int FormFactor { get; set; }

        public NvmeHealth Nvme { get; set; }
        public List<SmartAttribute> Attributes { get; set; }
        /// <summary>The drive's own verdict on reliability, from the SMART return structure. Null when not available.</summary>
        public bool? PredictFailure { get; set; }
        /// <summary>True when the threshold page was read, so a worn threshold could be resolved.</summary>
        public bool ThresholdsRead { get; set; }
        /// <summary>The ATA Device Statistics pages, including the drive's SSD report card.</summary>
        public AtaStatistics Stats { get; set; }
        public TemperatureInfo Temperature { get; set; }
        /// <summary>Windows' own reliability counters, which works for NVMe, ATA, SATA and SAS.</summary>
        public Reliability Reliability { get; set; }
        /// <summary>
        /// Set when the disk could not be opened or reading its health threw; the drive stays in
        /// the list.
        /// </summary>
        public bool OpenFailed { get; set; }

        public List<Volume> Volumes { get; private set; }
        public List<string> Notes { get; private set; }
        /// <summary>
        /// Set by Scan for every non-USB drive when the machine is a virtual one.
        /// </summary>
        public bool VirtualHint { get; set; }

        public bool IsUsb { get { return BusType == 0x07; } }
        /// <summary>
        /// Also true when an NVMe health log was read while the bus code was unknown or different.
        /// </summary>
        public bool IsNvme { get { return BusType == 0x11 || Nvme != null; } }
        public bool IsVirtual
        {
            get
            {
                // These bus codes mean virtual whatever the health data or model says.
                if (BusType == 0x0E || BusType == 0x0F || BusType == 0x10) { return true; }
                // A drive that returns health data, or sits on USB, is never taken for a virtual one.
                if (HasHealthData || IsUsb) { return false; }
                string m = (Model ?? "").ToLowerInvariant();
                // Otherwise go by the machine hint or by the names hypervisors give their disks.
                return VirtualHint || m.Contains("virtual") || m.StartsWith("vbox") || m.StartsWith("qemu")
                    || m.Contains("vmware") || m.Contains("virtio") || m.StartsWith("xen");
            }
        }
        public bool IsRaid { get { return BusType == 0x08; } }
        public bool IsCard { get { return BusType == 0x0C || BusType == 0x0D; } }
        /// <summary>
        /// True for NVMe, for an SSD or SCM media type, and for a drive that is not marked as a hard disk
        /// but reports a spindle speed of 0.
        /// </summary>
        public bool IsSsd { get { return IsNvme || MediaType == 0x04 || MediaType == 0x05 || (MediaType != 0x03 && Rpm == 0); } }
        /// <summary>
        /// Comparisons with a null Rpm are false, so an unknown speed decides nothing; IsSsd and
        /// IsHdd are never both true, but both can be false.
        /// </summary>
        public bool IsHdd { get { return !IsSsd && (MediaType == 0x03 || Rpm > 1); } }

        public HealthSource Source
        {
            get
            {
                // Precedence matters: an NVMe log wins over ATA data, and either wins over the
                // Windows status.
                if (Nvme != null) { return HealthSource.Nvme; }
                if ((Attributes != null && Attributes.Count > 0) || Stats != null) { return HealthSource.Ata; }
                // Neither -1 (unknown) nor 5 counts as a Windows verdict.
                if (HealthStatus >= 0 && HealthStatus != 5) { return HealthSource.WindowsOnly; }
                return HealthSource.None;
            }
        }
        /// <summary>
        /// A Windows-only verdict does not count, so IsVirtual can still judge such a disk by its
        /// name.
        /// </summary>
        public bool HasHealthData { get { return Source == HealthSource.Nvme || Source == HealthSource.Ata; } }

        public SmartAttribute Attr(int id)
        {
            // Null when there are no attributes or the id is absent; the first match wins if an id
            // repeats.
            return Attributes == null ? null : Attributes.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>
        /// Counts only the volumes ReadVolumes traced to this disk; partitions without a letter add
        /// nothing.
        /// </summary>
        public long UsedBytes { get { return Volumes.Sum(v => v.UsedBytes); } }

        public string Letters
        {
            // Volumes D and C give "C:, D:"; no volumes give an empty string.
            get { return string.Join(", ", Volumes.OrderBy(v => v.Letter).Select(v => v.Letter + ":").ToArray()); }
        }

        public string KindText
        {
            get
            {
                // The first match wins, so a USB drive that returned an NVMe log still reads as a
                // USB SSD.
                if (IsUsb) { return IsSsd ? "USB SSD" : IsHdd ? "USB hard disk" : "USB drive"; }
                if (IsCard) { return "Memory card"; }
                if (IsVirtual) { return "Virtual disk"; }
                if (IsNvme) { return "NVMe SSD"; }
                if (IsSsd) { return BusType == 0x0B || BusType == 0x03 ? "SATA SSD" : "SSD"; }
                if (IsHdd) { return "Hard disk"; }
                return "Drive";
            }
        }

        public string InterfaceText
        {
            get
            {
                switch (BusType)
                {
                    case 0x11: return "NVMe (PCI Express)";
                    case 0x0B: return "SATA";
                    case 0x03: return "ATA / SATA";
                    case 0x07: return "USB";
                    case 0x08: return "RAID controller";
                    case 0x0A: return "SAS";
                    case 0x01: return "SCSI";
                    case 0x06: return "Fibre Channel";
                    case 0x09: return "iSCSI";
                    case 0x0C: return "SD card";
                    case 0x0D: return "MMC";
                    case 0x0E:
                    case 0x0F: return "Virtual";
                    case 0x10: return "Storage Spaces";
                    case 0x12: return "Storage class memory";
                }
                // Reached for unlisted bus codes, including 0, where a read NVMe log still names
                // the interface.
                return Nvme != null ? "NVMe" : "Unknown";
            }
        }

        /// <summary>Shortened model, for the tabs and the overview rows.</summary>
        public string ShortName { get { return Fmt.Short(string.IsNullOrEmpty(Model) ? ("Disk " + Number) : Model, 32); } }
    }

    /// <summary>How much there is to trust in the health verdict.</summary>
    internal enum HealthSource { None, Nvme, Ata, WindowsOnly }

    /// <summary>
    /// Windows' own reliability counters (MSFT_StorageReliabilityCounter), which answer for every interface the storage
    /// stack speaks: NVMe, ATA, SATA, SAS, USB bridges. Values are null when the counter could not be read.
    /// </summary>
    internal sealed class Reliability
    {
        public long? Temperature { get; set; }
        public long? TemperatureMax { get; set; }
        public long? Wear { get; set; }
        public long? PowerOnHours { get; set; }
        public long? ReadErrorsUncorrected { get; set; }
        public long? WriteErrorsUncorrected { get; set; }
        public long? ReadErrorsTotal { get; set; }
        public long? WriteErrorsTotal { get; set; }
        public long? StartStopCycles { get; set; }
        public long? LoadUnloadCycles { get; set; }
    }

    /// <summary>
    /// The NVMe SMART / health information log (page 02h). The 128-bit counters are kept as double, which holds
    /// them to 15 digits.
    /// </summary>
    internal sealed class NvmeHealth
    {
        public int CriticalWarning { get; set; }
        /// <summary>Composite temperature in °C; null when the drive does not report it.</summary>
        public int? TemperatureC { get; set; }
        public int AvailableSpare { get; set; }
        public int SpareThreshold { get; set; }
        public int PercentageUsed { get; set; }
        /// <summary>In 512-byte units, the same unit DemoData uses.</summary>
        public double DataUnitsRead { get; set; }
        public double DataUnitsWritten { get; set; }
        public double HostReadCommands { get; set; }
        public double HostWriteCommands { get; set; }
        public double ControllerBusyMinutes { get; set; }
        public double PowerCycles { get; set; }
        public double PowerOnHours { get; set; }
        public double UnsafeShutdowns { get; set; }
        public double MediaErrors { get; set; }
        public double ErrorLogEntries { get; set; }
        public double WarningTempMinutes { get; set; }
        public double CriticalTempMinutes { get; set; }

        public double BytesRead { get { return DataUnitsRead * 512; } }
        public double BytesWritten { get { return DataUnitsWritten * 512; } }
    }

    /// <summary>One entry of the ATA SMART attribute page.</summary>
    internal sealed class SmartAttribute
    {
        public int Id { get; set; }
        public int Flags { get; set; }
        public int Current { get; set; }
        public int Worst { get; set; }
        /// <summary>Null until the threshold page was read.</summary>
        public int? Threshold { get; set; }
        /// <summary>The 48-bit raw value.</summary>
        public long Raw { get; set; }
        /// <summary>The six raw bytes, least significant first.</summary>
        public byte[] RawBytes { get; set; }

        public long Raw32 { get { return Raw & 0xFFFFFFFFL; } }
        /// <summary>Flags bit 0: a pre-fail attribute rather than an advisory one.</summary>
        public bool PreFail { get { return (Flags & 1) != 0; } }
    }

    /// <summary>The ATA Device Statistics log (04h). Null values were not reported.</summary>
    internal sealed class AtaStatistics
    {
        public long? PowerCycles { get; set; }
        public long? PowerOnHours { get; set; }
        public long? SectorsWritten { get; set; }
        public long? ReallocatedSectors { get; set; }
        public long? PendingSectors { get; set; }
        public long? ReportedUncorrectable { get; set; }
        public int? TemperatureC { get; set; }
        public int? SpecMaxTemperatureC { get; set; }
        public int? PercentageUsed { get; set; }
    }

    /// <summary>The storage driver's temperature report; null values were not reported.</summary>
    internal sealed class TemperatureInfo
    {
        public int? CurrentC { get; set; }
        public int? WarningC { get; set; }
        public int? CriticalC { get; set; }
    }

    internal sealed class Volume
    {
        public string Letter { get; set; }
        public string Label { get; set; }
        public long SizeBytes { get; set; }
        public long FreeBytes { get; set; }
        /// <summary>-1 when the volume could not be traced back to a physical disk.</summary>
        public int DiskNumber { get; set; }
        public bool IsWindows { get; set; }
        public bool IsRemovable { get; set; }
        /// <summary>
        /// Clamped at 0, so free space above the size never gives negative usage.
        /// </summary>
        public long UsedBytes { get { return Math.Max(0, SizeBytes - FreeBytes); } }
        /// <summary>
        /// A size of 0 or less gives 0 instead of dividing by zero.
        /// </summary>
        public double UsedFraction { get { return SizeBytes <= 0 ? 0 : (double)UsedBytes / SizeBytes; } }
    }

    internal sealed class ScanResult
    {
        public ScanResult()
        {
            Drives = new List<Drive>();
            Volumes = new List<Volume>();
        }

        public List<Drive> Drives { get; private set; }
        public List<Volume> Volumes { get; private set; }
        public MachineInfo Machine { get; set; }
        /// <summary>
        /// Gates the second, elevated disk open in ReadHealth and the reliability counters.
        /// </summary>
        public bool Elevated { get; set; }
        public bool Demo { get; set; }
        /// <summary>True when the storage stack could not be asked (old Windows, or the WMI repository is broken).</summary>
        public bool StorageWmiMissing { get; set; }
    }
}
