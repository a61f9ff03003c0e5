using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanmeLio.DiskHealth
{
    /// <summary>
    /// The disk reads behind Scanner. Structures are written into and read from plain byte arrays at the offsets of
    /// Windows' headers, so no marshalling attribute can get a layout wrong. A drive, driver or USB bridge that does
    /// not answer gives null or an empty result, never an exception.
    /// </summary>
    internal static class DiskIo
    {
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint ShareReadWrite = 0x1 | 0x2;
        private const uint OpenExisting = 3;
        private const uint SemFailCriticalErrors = 0x0001;
        private const uint SemNoOpenFileErrorBox = 0x8000;

        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const uint IoctlStoragePredictFailure = 0x002D1100;
        private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
        private const uint IoctlAtaPassThrough = 0x0004D02C;
        private const uint SmartRcvDriveData = 0x0007C088;

        // STORAGE_PROPERTY_ID values.
        private const int StorageDeviceProperty = 0;
        private const int StorageDeviceSeekPenaltyProperty = 7;
        private const int StorageDeviceProtocolSpecificProperty = 50;
        private const int StorageDeviceTemperatureProperty = 52;

        private const ushort AtaFlagsDrdyRequired = 0x01;
        private const ushort AtaFlagsDataIn = 0x02;
        private const ushort AtaFlags48Bit = 0x08;

        private const int Sector = 512;
        /// <summary>A SMART page's revision word and its 30 attribute entries of 12 bytes.</summary>
        private const int AttributeBytes = 2 + 30 * 12;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, [In] byte[] inBuf, int inSize, [Out] byte[] outBuf, int outSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern uint SetErrorMode(uint mode);

        /// <summary>
        /// An empty card reader or a drive that just went away would otherwise make Windows ask "There is no disk in
        /// the drive"; the open should simply fail.
        /// </summary>
        public static void SuppressDriveErrorDialogs()
        {
            SetErrorMode(SemFailCriticalErrors | SemNoOpenFileErrorBox);
        }

        /// <summary>
        /// Access 0 needs no elevation and suffices for the property queries; ATA and SMART commands need read/write,
        /// which only an administrator gets. Null, with the Win32 error, on failure.
        /// </summary>
        public static SafeFileHandle OpenDisk(int number, bool readWrite, out int error)
        {
            return Open(@"\\.\PhysicalDrive" + number.ToString(CultureInfo.InvariantCulture),
                readWrite ? GenericRead | GenericWrite : 0, out error);
        }

        /// <summary>The disk numbers of the volume's extents, in order; empty when the volume can't be asked.</summary>
        public static int[] VolumeDisks(string letter)
        {
            int error;
            using (SafeFileHandle h = Open(@"\\.\" + letter.ToUpperInvariant() + ":", 0, out error))
            {
                if (h == null) { return new int[0]; }
                // VOLUME_DISK_EXTENTS: count, padding, then 24-byte DISK_EXTENTs with DiskNumber first. Room for 64
                // extents, far more than any real volume spans, so ERROR_MORE_DATA never needs a second call.
                byte[] d = new byte[8 + 24 * 64];
                int n;
                if (!Ioctl(h, IoctlVolumeGetVolumeDiskExtents, null, 0, d, d.Length, out n)) { return new int[0]; }
                int extents = Math.Min(BitConverter.ToInt32(d, 0), (n - 8) / 24);
                if (extents <= 0) { return new int[0]; }
                int[] disks = new int[extents];
                for (int i = 0; i < extents; i++) { disks[i] = BitConverter.ToInt32(d, 8 + 24 * i); }
                return disks;
            }
        }

        /// <summary>
        /// STORAGE_DEVICE_DESCRIPTOR: bus type, removable media, vendor + product id as the model. The serial number
        /// is never read.
        /// </summary>
        public static bool ReadDeviceDescriptor(SafeFileHandle h, out int bus, out bool removable, out string model)
        {
            bus = 0;
            removable = false;
            model = null;
            int n;
            byte[] d = QueryProperty(h, StorageDeviceProperty, 1024, out n);
            if (d == null || n < 32) { return false; }
            removable = d[10] != 0;
            bus = BitConverter.ToInt32(d, 28);
            string vendor = Ascii(d, n, BitConverter.ToInt32(d, 12));
            string product = Ascii(d, n, BitConverter.ToInt32(d, 16));
            string m = ((vendor ?? "") + " " + (product ?? "")).Trim();
            model = m.Length > 0 ? m : null;
            return true;
        }

        /// <summary>True for a spinning disk; null when not reported.</summary>
        public static bool? ReadSeekPenalty(SafeFileHandle h)
        {
            int n;
            byte[] d = QueryProperty(h, StorageDeviceSeekPenaltyProperty, 12, out n);
            if (d == null || n < 9) { return null; }
            return d[8] != 0;
        }

        /// <summary>
        /// The first sensor's temperature and over-threshold and the critical temperature. Drivers fill 0 for what
        /// the drive does not report, so 0 reads as not reported.
        /// </summary>
        public static TemperatureInfo ReadTemperature(SafeFileHandle h)
        {
            int n;
            byte[] d = QueryProperty(h, StorageDeviceTemperatureProperty, 1024, out n);
            // Header: Version, Size, CriticalTemperature (8), WarningTemperature (10), InfoCount (12), reserved.
            if (d == null || n < 24) { return null; }
            TemperatureInfo t = new TemperatureInfo();
            // The first STORAGE_TEMPERATURE_INFO at 24: Index, Temperature, OverThreshold.
            if (BitConverter.ToUInt16(d, 12) > 0 && n >= 40)
            {
                t.CurrentC = NonZero(BitConverter.ToInt16(d, 26));
                t.WarningC = NonZero(BitConverter.ToInt16(d, 28));
            }
            if (t.WarningC == null) { t.WarningC = NonZero(BitConverter.ToInt16(d, 10)); }
            t.CriticalC = NonZero(BitConverter.ToInt16(d, 8));
            return t.CurrentC == null && t.WarningC == null && t.CriticalC == null ? null : t;
        }

        /// <summary>The NVMe SMART / Health Information log (02h), which Windows' NVMe driver gives without elevation.</summary>
        public static NvmeHealth ReadNvmeHealth(SafeFileHandle h)
        {
            // PropertyId and QueryType, STORAGE_PROTOCOL_SPECIFIC_DATA in AdditionalParameters, room for the log.
            // The answer keeps that shape, with Version and Size in the first 8 bytes.
            const int spec = 8;
            const int specSize = 40;
            byte[] b = new byte[spec + specSize + Sector];
            PutInt(b, 0, StorageDeviceProtocolSpecificProperty);
            PutInt(b, 4, 0);                     // PropertyStandardQuery
            PutInt(b, spec + 0, 3);              // ProtocolTypeNvme
            PutInt(b, spec + 4, 2);              // NVMeDataTypeLogPage
            PutInt(b, spec + 8, 2);              // log identifier 02h; SubValue (offset in the log) stays 0
            PutInt(b, spec + 16, specSize);      // ProtocolDataOffset
            PutInt(b, spec + 20, Sector);        // ProtocolDataLength
            int n;
            if (!Ioctl(h, IoctlStorageQueryProperty, b, b.Length, b, b.Length, out n)) { return null; }
            int offset = BitConverter.ToInt32(b, spec + 16);
            int length = BitConverter.ToInt32(b, spec + 20);
            if (offset < specSize || length < Sector || spec + offset + Sector > b.Length) { return null; }
            byte[] log = SectorAt(b, spec + offset);
            if (log == null) { return null; }

            NvmeHealth v = new NvmeHealth();
            v.CriticalWarning = log[0];
            int kelvin = BitConverter.ToUInt16(log, 1);
            v.TemperatureC = kelvin == 0 ? (int?)null : kelvin - 273;
            v.AvailableSpare = log[3];
            v.SpareThreshold = log[4];
            v.PercentageUsed = log[5];
            // The log counts data in thousands of 512-byte units; NvmeHealth keeps single 512-byte units.
            v.DataUnitsRead = U128(log, 32) * 1000;
            v.DataUnitsWritten = U128(log, 48) * 1000;
            v.HostReadCommands = U128(log, 64);
            v.HostWriteCommands = U128(log, 80);
            v.ControllerBusyMinutes = U128(log, 96);
            v.PowerCycles = U128(log, 112);
            v.PowerOnHours = U128(log, 128);
            v.UnsafeShutdowns = U128(log, 144);
            v.MediaErrors = U128(log, 160);
            v.ErrorLogEntries = U128(log, 176);
            v.WarningTempMinutes = BitConverter.ToUInt32(log, 192);
            v.CriticalTempMinutes = BitConverter.ToUInt32(log, 196);
            return v;
        }

        /// <summary>
        /// The drive's failure prediction and the attribute page that comes with it; works without elevation. Null
        /// and null when failure prediction is not supported.
        /// </summary>
        public static List<SmartAttribute> ReadPredictFailure(SafeFileHandle h, out bool? predict)
        {
            predict = null;
            // STORAGE_PREDICT_FAILURE: PredictFailure, then VendorSpecific[512].
            byte[] d = new byte[4 + Sector];
            int n;
            if (!Ioctl(h, IoctlStoragePredictFailure, null, 0, d, d.Length, out n) || n < 4) { return null; }
            predict = BitConverter.ToUInt32(d, 0) != 0;
            byte[] vendor = new byte[Math.Min(Sector, Math.Min(n, d.Length) - 4)];
            Buffer.BlockCopy(d, 4, vendor, 0, vendor.Length);
            return ParseAttributes(vendor);
        }

        /// <summary>The 512-byte ATA IDENTIFY DEVICE data, or null.</summary>
        public static byte[] ReadAtaIdentify(SafeFileHandle h)
        {
            return AtaRead(h, 0xEC, 0, 0, false);
        }

        /// <summary>
        /// The ATA Device Statistics log (04h), pages 01h general, 03h rotating media, 04h errors, 05h temperature and
        /// 07h solid state, as far as page 00h lists them. Null when no statistic came back.
        /// </summary>
        public static AtaStatistics ReadDeviceStatistics(SafeFileHandle h)
        {
            byte[] list = StatisticsPage(h, null, 0);
            if (list == null) { return null; }
            // Page 00h: the entry count at byte 8, then the page numbers.
            List<int> pages = new List<int>();
            for (int i = 0; i < list[8] && 9 + i < Sector; i++) { pages.Add(list[9 + i]); }

            AtaStatistics s = new AtaStatistics();
            byte[] p = StatisticsPage(h, pages, 0x01);
            s.PowerCycles = Statistic(p, 0x08, 32);
            s.PowerOnHours = Statistic(p, 0x10, 32);
            s.SectorsWritten = Statistic(p, 0x18, 48);
            p = StatisticsPage(h, pages, 0x03);
            s.ReallocatedSectors = Statistic(p, 0x20, 32);
            // Reallocation candidates: the pending sectors.
            s.PendingSectors = Statistic(p, 0x38, 32);
            p = StatisticsPage(h, pages, 0x04);
            s.ReportedUncorrectable = Statistic(p, 0x08, 32);
            // Temperatures are signed bytes.
            p = StatisticsPage(h, pages, 0x05);
            s.TemperatureC = (sbyte?)Statistic(p, 0x08, 8);
            s.SpecMaxTemperatureC = (sbyte?)Statistic(p, 0x58, 8);
            p = StatisticsPage(h, pages, 0x07);
            s.PercentageUsed = (int?)Statistic(p, 0x08, 8);

            bool any = s.PowerCycles.HasValue || s.PowerOnHours.HasValue || s.SectorsWritten.HasValue
                || s.ReallocatedSectors.HasValue || s.PendingSectors.HasValue || s.ReportedUncorrectable.HasValue
                || s.TemperatureC.HasValue || s.SpecMaxTemperatureC.HasValue || s.PercentageUsed.HasValue;
            return any ? s : null;
        }

        /// <summary>SMART READ DATA (D0h) or READ THRESHOLDS (D1h) through SMART_RCV_DRIVE_DATA; the sector, or null.</summary>
        public static byte[] SmartRead(SafeFileHandle h, byte feature, int drive)
        {
            // SENDCMDINPARAMS (packed): cBufferSize, IDEREGS, bDriveNumber, reserved; sizeof - 1 = 32 bytes.
            byte[] input = new byte[32];
            PutInt(input, 0, Sector);
            input[4] = feature;
            input[5] = 1;       // sector count
            input[6] = 1;       // sector number
            input[7] = 0x4F;    // cylinder low and high: SMART's signature
            input[8] = 0xC2;
            // The handle, not the device/head register, picks the drive.
            input[9] = 0xA0;
            input[10] = 0xB0;   // SMART
            input[12] = (byte)drive;
            // SENDCMDOUTPARAMS: cBufferSize, DRIVERSTATUS (bDriverError first), the sector at 16.
            byte[] output = new byte[16 + Sector];
            int n;
            if (!Ioctl(h, SmartRcvDriveData, input, input.Length, output, output.Length, out n) || output[4] != 0) { return null; }
            return SectorAt(output, 16);
        }

        /// <summary>
        /// 30 entries from offset 2: id, flags, current, worst, 6 raw bytes, reserved. Id 0 marks an unused entry.
        /// Empty, never null, for null or short data.
        /// </summary>
        public static List<SmartAttribute> ParseAttributes(byte[] data)
        {
            List<SmartAttribute> list = new List<SmartAttribute>();
            if (data == null || data.Length < AttributeBytes) { return list; }
            for (int o = 2; o < AttributeBytes; o += 12)
            {
                if (data[o] == 0) { continue; }
                byte[] raw = new byte[6];
                Buffer.BlockCopy(data, o + 5, raw, 0, 6);
                long value = 0;
                for (int k = 5; k >= 0; k--) { value = (value << 8) | raw[k]; }
                list.Add(new SmartAttribute
                {
                    Id = data[o],
                    Flags = data[o + 1] | (data[o + 2] << 8),
                    Current = data[o + 3],
                    Worst = data[o + 4],
                    Raw = value,
                    RawBytes = raw
                });
            }
            return list;
        }

        /// <summary>
        /// Id to threshold (entry offset 1) from a threshold page; a repeated id keeps its first entry, as Drive.Attr
        /// does. Empty for null or short data.
        /// </summary>
        public static Dictionary<int, int> ParseThresholds(byte[] data)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            if (data == null || data.Length < AttributeBytes) { return map; }
            for (int o = 2; o < AttributeBytes; o += 12)
            {
                if (data[o] != 0 && !map.ContainsKey(data[o])) { map[data[o]] = data[o + 1]; }
            }
            return map;
        }

        private static SafeFileHandle Open(string path, uint access, out int error)
        {
            SafeFileHandle h = CreateFile(path, access, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (h.IsInvalid)
            {
                error = Marshal.GetLastWin32Error();
                h.Dispose();
                return null;
            }
            error = 0;
            return h;
        }

        private static bool Ioctl(SafeFileHandle h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned)
        {
            return DeviceIoControl(h, code, inBuf, inSize, outBuf, outSize, out returned, IntPtr.Zero);
        }

        private static byte[] QueryProperty(SafeFileHandle h, int property, int size, out int returned)
        {
            // STORAGE_PROPERTY_QUERY: PropertyId, QueryType 0 (standard), AdditionalParameters, padded to 12.
            byte[] query = new byte[12];
            PutInt(query, 0, property);
            byte[] output = new byte[size];
            return Ioctl(h, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out returned) ? output : null;
        }

        /// <summary>One sector in by IOCTL_ATA_PASS_THROUGH, or null; ext marks a 48-bit command (high registers 0).</summary>
        private static byte[] AtaRead(SafeFileHandle h, byte command, byte lbaLow, byte lbaMid, bool ext)
        {
            // ATA_PASS_THROUGH_EX's DataBufferOffset is a ULONG_PTR: at 20 in a 32-bit process, aligned to 24 in a
            // 64-bit one, which moves the task files and makes the size 40 or 48. The data follows the structure.
            bool wide = IntPtr.Size == 8;
            int size = wide ? 48 : 40;
            int current = size - 8;
            byte[] b = new byte[size + Sector];
            b[0] = (byte)size;                   // Length and AtaFlags, USHORTs that fit a byte
            b[2] = (byte)(AtaFlagsDrdyRequired | AtaFlagsDataIn | (ext ? AtaFlags48Bit : 0));
            PutInt(b, 8, Sector);                // DataTransferLength
            PutInt(b, 12, 10);                   // TimeOutValue, seconds
            PutInt(b, wide ? 24 : 20, size);     // DataBufferOffset
            b[current + 1] = 1;                  // sector count
            b[current + 2] = lbaLow;
            b[current + 3] = lbaMid;
            b[current + 6] = command;
            int n;
            if (!Ioctl(h, IoctlAtaPassThrough, b, b.Length, b, b.Length, out n)) { return null; }
            // CurrentTaskFile comes back with the status (ERR is bit 0), unless the driver left the command byte.
            byte status = b[current + 6];
            if (status != command && (status & 0x01) != 0) { return null; }
            return SectorAt(b, size);
        }

        /// <summary>
        /// READ LOG EXT of one Device Statistics page, if listed; drives answer unsupported pages with zeros, so the
        /// page header must name it.
        /// </summary>
        private static byte[] StatisticsPage(SafeFileHandle h, List<int> listed, int page)
        {
            if (listed != null && !listed.Contains(page)) { return null; }
            byte[] p = AtaRead(h, 0x2F, 0x04, (byte)page, true);
            if (p == null || BitConverter.ToUInt16(p, 0) == 0 || p[2] != page) { return null; }
            return p;
        }

        /// <summary>
        /// A statistic counts only with its Supported (bit 63) and Valid (bit 62) flags; the value is the low bits.
        /// Null also for a page that was not read.
        /// </summary>
        private static long? Statistic(byte[] page, int offset, int bits)
        {
            if (page == null) { return null; }
            ulong q = BitConverter.ToUInt64(page, offset);
            if ((q & (1UL << 63)) == 0 || (q & (1UL << 62)) == 0) { return null; }
            return (long)(q & ((1UL << bits) - 1));
        }

        /// <summary>A 128-bit counter as a double: low 64 bits + high 64 bits × 2^64.</summary>
        private static double U128(byte[] b, int offset)
        {
            return BitConverter.ToUInt64(b, offset) + BitConverter.ToUInt64(b, offset + 8) * 18446744073709551616.0;
        }

        /// <summary>The NUL-terminated string at offset, trimmed; null for offset 0 or outside the answer.</summary>
        private static string Ascii(byte[] b, int limit, int offset)
        {
            limit = Math.Min(limit, b.Length);
            if (offset <= 0 || offset >= limit) { return null; }
            int end = offset;
            while (end < limit && b[end] != 0) { end++; }
            string s = Encoding.ASCII.GetString(b, offset, end - offset).Trim();
            return s.Length > 0 ? s : null;
        }

        private static int? NonZero(short v)
        {
            return v == 0 ? (int?)null : v;
        }

        /// <summary>
        /// A copy of the 512 bytes at offset, or null when all are zero: what a driver leaves for a request it
        /// completed without data, or an aborted command. No drive answers with an all-zero sector.
        /// </summary>
        private static byte[] SectorAt(byte[] b, int offset)
        {
            for (int i = offset; i < offset + Sector; i++)
            {
                if (b[i] == 0) { continue; }
                byte[] data = new byte[Sector];
                Buffer.BlockCopy(b, offset, data, 0, Sector);
                return data;
            }
            return null;
        }

        private static void PutInt(byte[] b, int offset, int v)
        {
            b[offset] = (byte)v;
            b[offset + 1] = (byte)(v >> 8);
            b[offset + 2] = (byte)(v >> 16);
            b[offset + 3] = (byte)(v >> 24);
        }
    }
}
