/*
 * Checks the low-level rules beneath the jobs. SMART attribute and threshold pages are parsed from
 * 512-byte buffers, and WMI row values are converted, with missing or unconvertible values read as
 * null or empty. Fmt renders counts, sizes, temperatures, ages and durations, and MachineInfo
 * flags virtual machines. Each test builds its input inline and calls static helpers directly; the
 * only shared state is the thread culture, which one test changes and then restores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using LanmeLio.DiskHealth;
using LanmeLio.Kit;
using Xunit;

namespace DiskHealth.Tests
{
    /// <summary>The parsing, conversion and formatting rules under the jobs.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Builds a 512-byte page with entry i at offset 2 + 12 * i, so the first entry begins
        /// after two leading bytes and an all-zero entry leaves a gap between real ones.
        /// </summary>
        static byte[] Page(params byte[][] entries)
        {
            var data = new byte[512];
            for (int i = 0; i < entries.Length; i++) Buffer.BlockCopy(entries[i], 0, data, 2 + 12 * i, entries[i].Length);
            return data;
        }

        [Fact]
        public void SmartPagesParseByTheirTwelveByteEntries()
        {
            // The all-zero middle entry is skipped, which is why only two attributes come back.
            byte[] attrs = Page(new byte[] { 5, 0x33, 0, 100, 99, 8, 0, 0, 0, 1, 0 }, new byte[12], new byte[] { 194, 0x22, 0, 39, 48, 39, 0, 20, 0, 48, 0 });
            List<SmartAttribute> list = DiskIo.ParseAttributes(attrs);
            Assert.Equal(2, list.Count);
            Assert.Equal(0x33, list[0].Flags);
            Assert.Equal(100, list[0].Current);
            Assert.Equal(99, list[0].Worst);
            // The six raw bytes 8,0,0,0,1,0 read little-endian give 8 + 2^32 = 0x100000008, while
            // Raw32 keeps only the low four bytes, giving 8.
            Assert.Equal(0x100000008L, list[0].Raw);
            Assert.Equal(8, list[0].Raw32);
            // Flags 0x33 yield PreFail, and Threshold stays null when only the attribute page is
            // parsed.
            Assert.True(list[0].PreFail);
            Assert.Null(list[0].Threshold);
            Assert.Equal(194, list[1].Id);
            Assert.Equal(new byte[] { 39, 0, 20, 0, 48, 0 }, list[1].RawBytes);
            // A buffer shorter than a page and a null buffer both give an empty list rather than
            // an exception.
            Assert.Empty(DiskIo.ParseAttributes(new byte[100]));
            Assert.Empty(DiskIo.ParseAttributes(null));

            // The threshold page uses the same layout of an id followed by a value. The zero entry
            // is skipped, but id 194 is kept even though its threshold is 0.
            Dictionary<int, int> thresholds = DiskIo.ParseThresholds(Page(new byte[] { 5, 36 }, new byte[12], new byte[] { 194, 0 }));
            Assert.Equal(new Dictionary<int, int> { { 5, 36 }, { 194, 0 } }, thresholds);
            Assert.Empty(DiskIo.ParseThresholds(null));
        }

        [Fact]
        public void WmiValuesConvertOrReadAsMissing()
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "BusType", (ushort)17 }, { "Size", ulong.MaxValue }, { "Text", "abc" }, { "Ratio", 1.5 },
                { "OperationalStatus", new ushort[] { 2, 5 } }, { "Empty", null }
            };
            // German culture uses a comma as the decimal separator, so this shows that Str formats
            // 1.5 invariantly. The finally block restores the thread's culture for later tests.
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal("1.5", Wmi.Str(row, "Ratio")); }
            finally { Thread.CurrentThread.CurrentCulture = before; }
            Assert.Null(Wmi.Str(row, "Empty"));
            Assert.Null(Wmi.Str(row, "Missing"));
            Assert.Equal(17, Wmi.Long(row, "BusType"));
            // ulong.MaxValue does not fit in a long, so Long returns null; a string is not parsed
            // either.
            Assert.Null(Wmi.Long(row, "Size"));
            Assert.Null(Wmi.Long(row, "Text"));
            Assert.Equal(new long[] { 2, 5 }, Wmi.Longs(row, "OperationalStatus"));
            // A scalar read through Longs becomes a one-element array, and a missing key gives an
            // empty array.
            Assert.Equal(new long[] { 17 }, Wmi.Longs(row, "BusType"));
            Assert.Empty(Wmi.Longs(row, "Missing"));
        }

        [Fact]
        public void FmtWritesUnitsAndPlurals()
        {
            Assert.Equal("1 drive", Fmt.Plural(1, "drive", "drives"));
            Assert.Equal("1,412 read errors", Fmt.Plural(1412, "read error", "read errors"));
            // Sizes use decimal units, one decimal place below 100 and none above.
            Assert.Equal("512 GB", Fmt.Bytes(512110190592L));
            Assert.Equal("1 TB", Fmt.Bytes(1000204886016L));
            Assert.Equal("40.9 GB", Fmt.Bytes(40910716600L));
            // 999.96 GB rounds into the next unit rather than printing 1000 GB.
            Assert.Equal("1 TB", Fmt.Bytes(999960000000L));
            // Shown without a decimal from 100 up, 999.6 GB would read "1000 GB".
            Assert.Equal("1 TB", Fmt.Bytes(999600000000L));
            Assert.Equal("41 °C", Fmt.Celsius(41));
            // Age takes hours: 288 h gives 12 days, 5832 h gives 8 months, and 31000 h gives 3.5
            // years.
            Assert.Equal("12 days", Fmt.Age(24 * 12));
            Assert.Equal("8 months", Fmt.Age(24 * 243));
            Assert.Equal("3.5 years", Fmt.Age(31000));
            Assert.Equal("14 min", Fmt.Duration(TimeSpan.FromMinutes(14)));
            Assert.Equal("3 h 20 min", Fmt.Duration(TimeSpan.FromMinutes(200)));
            // The cut length of 4 includes the ellipsis.
            Assert.Equal("abc…", Fmt.Short("abcdef", 4));
        }

        /// <summary>
        /// The maker alone is not enough: the same Microsoft maker is a virtual machine or not
        /// depending on the model.
        /// </summary>
        [Theory]
        [InlineData("Microsoft Corporation", "Virtual Machine", true)]
        [InlineData("VMware, Inc.", "VMware Virtual Platform", true)]
        [InlineData("innotek GmbH", "VirtualBox", true)]
        [InlineData("QEMU", "Standard PC (Q35 + ICH9, 2009)", true)]
        [InlineData("Xen", "HVM domU", true)]
        [InlineData("Parallels Software International Inc.", "Parallels Virtual Platform", true)]
        [InlineData("Microsoft Corporation", "Surface Laptop 4", false)]
        [InlineData("LENOVO", "81Y4", false)]
        public void VirtualMachinesAreKnownByMakerAndModel(string maker, string model, bool virtualMachine)
        {
            Assert.Equal(virtualMachine, new MachineInfo { Manufacturer = maker, Model = model }.IsVirtualMachine);
        }
    }
}
