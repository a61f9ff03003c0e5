/*
 * Builds fixed ScanResult samples so the UI can be shown without reading real hardware. Create()
 * returns three drives and one volume for each. One drive has NVMe health and temperature data,
 * one has an attribute table, and the third has neither. Create(variant) swaps in a single drive
 * flagged with PredictFailure and no thresholds for "one", or a bare virtual-machine result for
 * "vm". Any other variant gets the default set. The helper A builds attributes holding both a
 * numeric raw value and its byte form, and AddVolume keeps the scan, drive and volume linked.
 */
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth {
    internal static class DemoData {
        public static ScanResult Create() {
            // Demo marks the result as sample data; the "vm" variant sets it to false instead.
            var r = new ScanResult(); r.Demo = true; r.Elevated = false;
            r.Machine = new MachineInfo { Manufacturer = "LENOVO", Model = "81Y4", ProductCode = "81Y4",
                ProductVersion = "IdeaPad Gaming 3 15IMH05", Family = "IdeaPad Gaming 3 15IMH05",
                IsLaptop = true, HasBattery = true, OsName = "Microsoft Windows 11 Home",
                OsBuild = 22631, OsDisplayVersion = "23H2" };

            // This drive carries Nvme health and Temperature but no Attributes list, whereas the
            // next drive has an Attributes list and no Nvme block.
            var ssd = new Drive { Number = 0, Model = "Samsung SSD 970 PRO 512GB", Firmware = "1B2QEXP7",
                SizeBytes = 512110190592L, BusType = 17, MediaType = 4, Rpm = 0, HealthStatus = 0,
                Nvme = new NvmeHealth { CriticalWarning = 0, TemperatureC = 41, AvailableSpare = 100,
                    SpareThreshold = 10, PercentageUsed = 23, DataUnitsWritten = 36200000000L / 512.0,
                    DataUnitsRead = 57500000000L / 512.0, PowerCycles = 1412, PowerOnHours = 9870,
                    UnsafeShutdowns = 37, MediaErrors = 0, ErrorLogEntries = 12, WarningTempMinutes = 14 },
                Temperature = new TemperatureInfo { CurrentC = 41, WarningC = 80, CriticalC = 84 } };

            // ThresholdsRead is true and every attribute gets a threshold through A, unlike the
            // "one" variant, which clears them.
            var hdd = new Drive { Number = 1, Model = "ST1000LM035-1RK172", Firmware = "LCM2",
                SizeBytes = 1000204886016L, BusType = 11, MediaType = 3, Rpm = 5400, FormFactor = 3, HealthStatus = 0,
                PredictFailure = false, ThresholdsRead = true,
                Attributes = new List<SmartAttribute> {
                    A(1, 0x0f, 76, 64, 6, 39123856), A(3, 0x03, 99, 99, 0, 0), A(4, 0x32, 92, 92, 20, 8912),
                    A(5, 0x33, 100, 100, 36, 8), A(7, 0x0f, 82, 60, 45, 178234112), A(9, 0x32, 65, 65, 0, 31000),
                    A(10, 0x13, 100, 100, 97, 0), A(12, 0x32, 95, 95, 20, 5320), A(184, 0x32, 100, 100, 99, 0),
                    A(187, 0x32, 100, 100, 0, 0), A(188, 0x32, 100, 99, 0, 0), A(189, 0x3a, 100, 100, 0, 0),
                    A(190, 0x22, 61, 52, 40, 39), A(191, 0x32, 100, 100, 0, 412), A(192, 0x32, 100, 100, 0, 143),
                    A(193, 0x32, 72, 72, 0, 57431), A(194, 0x22, 39, 48, 0, 39), A(197, 0x12, 100, 100, 0, 2),
                    A(198, 0x10, 100, 100, 0, 0), A(199, 0x3e, 200, 200, 0, 0), A(240, 0, 100, 253, 0, 28412),
                    A(241, 0, 100, 253, 0, 21474836480L), A(242, 0, 100, 253, 0, 64424509440L), A(254, 0x32, 100, 100, 0, 0) } };

            // Only identity and size fields are set, so this drive has neither a health block nor
            // an attribute list.
            var usb = new Drive { Number = 2, Model = "WD Elements 25A3", Firmware = "1021",
                SizeBytes = 2000365289472L, BusType = 7, MediaType = 0, HealthStatus = 0 };

            r.Drives.Add(ssd); r.Drives.Add(hdd); r.Drives.Add(usb);
            // Only the C volume passes windows as true, so only ssd ends up with HoldsWindows set.
            AddVolume(r, ssd, "C", "", 511383957504L, 40910716600L, true);
            AddVolume(r, hdd, "D", "Data", 1000202240000L, 390078873600L, false);
            AddVolume(r, usb, "E", "Backup", 2000363188224L, 1238224814080L, false);
            return r;
        }

        /// <summary>
        /// Always builds the default set first. "one" and "vm" then discard it, except that "one"
        /// reuses its Machine. Any other string, including null, returns the default set unchanged.
        /// </summary>
        public static ScanResult Create(string variant) {
            var r = Create();
            if (variant == "one") {
                var d = new Drive { Number = 0, Model = "Crucial MX500 500GB", Firmware = "M3CR046",
                    SizeBytes = 500107862016L, BusType = 11, MediaType = 4, Rpm = 0, FormFactor = 3, HealthStatus = 1, PredictFailure = true,
                    Attributes = new List<SmartAttribute> {
                        A(1, 0x2f, 100, 100, 0, 0), A(5, 0x32, 100, 100, 10, 212), A(9, 0x32, 100, 100, 0, 21730),
                        A(12, 0x32, 100, 100, 0, 2210), A(171, 0x32, 100, 100, 0, 3), A(173, 0x32, 9, 9, 0, 1374),
                        A(174, 0x32, 100, 100, 0, 118), A(187, 0x32, 100, 100, 0, 14), A(194, 0x22, 62, 45, 0, 38),
                        A(197, 0x32, 100, 100, 0, 4), A(198, 0x30, 100, 100, 0, 0), A(199, 0x32, 100, 100, 0, 3),
                        A(202, 0x30, 9, 9, 1, 91), A(246, 0x32, 100, 100, 0, 243918346112L) } };
                // Setting ThresholdsRead to false and every Threshold to null gives a drive whose
                // attributes have no threshold values to compare against.
                d.ThresholdsRead = false; foreach (var a in d.Attributes) a.Threshold = null;
                var one = new ScanResult { Demo = true, Machine = r.Machine };
                one.Drives.Add(d);
                AddVolume(one, d, "C", "", 499512242176L, 9500000000L, true);
                return one;
            }
            if (variant == "vm") {
                var vm = new MachineInfo { Manufacturer = "Microsoft Corporation", Model = "Virtual Machine" };
                var d = new Drive { Number = 0, Model = "Msft Virtual Disk", SizeBytes = 136365211648L, BusType = 10, MediaType = 0, HealthStatus = 0 };
                // Demo is false here, unlike the other samples, and the drive has no attributes
                // and no health block.
                var v = new ScanResult { Demo = false, Machine = vm };
                v.Drives.Add(d);
                AddVolume(v, d, "C", "", 135778029568L, 98000000000L, true);
                return v;
            }
            return r;
        }

        /// <summary>
        /// Threshold is always set here; a caller that needs missing thresholds nulls them
        /// afterwards, as the "one" variant does.
        /// </summary>
        private static SmartAttribute A(int id, int flags, int current, int worst, int threshold, long raw) {
            var a = new SmartAttribute { Id = id, Flags = flags, Current = current, Worst = worst, Threshold = threshold, Raw = raw,
                RawBytes = new byte[6] };
            // Stores the low 48 bits of raw in little-endian order, one byte per step. For
            // example, raw 8912 (0x22D0) gives D0 22 00 00 00 00, and any bits above the sixth
            // byte are dropped.
            for (int i = 0; i < 6; i++) a.RawBytes[i] = (byte)(raw >> (8 * i));
            return a;
        }

        private static void AddVolume(ScanResult r, Drive d, string letter, string label, long size, long free, bool windows) {
            var v = new Volume { Letter = letter, Label = label, SizeBytes = size, FreeBytes = free, DiskNumber = d.Number, IsWindows = windows };
            // The same Volume object goes into both the result's list and the drive's list, and
            // HoldsWindows is only ever set here, never cleared.
            r.Volumes.Add(v); d.Volumes.Add(v); if (windows) d.HoldsWindows = true;
        }
    }
}
