/*
 * Runs whole jobs through the main window as the program starts it. Shown.Host supplies WMI-style
 * instance XML that Scanner.Scan then reads, and Shown opens the window with optional demo
 * arguments. Each test then reads the shown cards, subtitle and message, clicks header or card
 * buttons by their text, and waits for rendering. The helpers build that XML, one property or one
 * machine description at a time. Covered here are real and demo scans, late scan results, a table
 * that folds, site addresses, failed and empty scans, and the grid's spans at three widths.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.DiskHealth;
using LanmeLio.Kit;
using Xunit;

namespace DiskHealth.Tests
{
    /// <summary>One test a job, through MainWindow as Program starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Opens the storage namespace without closing it; each caller appends disk instances and
        /// the closing tag.
        /// </summary>
        const string Storage = "<namespace name=\"root\\Microsoft\\Windows\\Storage\">";

        static string Prop(string name, string type, string value)
        {
            // One typed property; the value goes in as given, with no escaping.
            return "<prop name=\"" + name + "\" type=\"" + type + "\">" + value + "</prop>";
        }

        static string Machine(string maker, string model)
        {
            // A complete cimv2 namespace holding only a computer-system instance with maker and
            // model.
            return "<namespace name=\"root\\cimv2\"><instance class=\"Win32_ComputerSystem\">" + Prop("Manufacturer", "string", maker) +
                Prop("Model", "string", model) + "</instance></namespace>";
        }

        [Fact]
        public void ScanReadsTheDrivesAndMachineTheHostDescribes()
        {
            // Alpha's name has extra spaces, and Beta's ends in " USB Device"; the reliability
            // counter instance is nested inside its disk.
            Shown.Host(Machine("Contoso", "Desk 7") + Storage +
                "<instance class=\"MSFT_PhysicalDisk\">" + Prop("DeviceId", "string", "3") + Prop("FriendlyName", "string", " Alpha  SSD ") +
                Prop("BusType", "uint16", "11") + Prop("MediaType", "uint16", "4") + Prop("Size", "uint64", "256060514304") +
                Prop("HealthStatus", "uint16", "1") + "<prop name=\"OperationalStatus\" type=\"uint16[]\"><v>2</v><v>5</v></prop>" +
                "<instance class=\"MSFT_StorageReliabilityCounter\">" + Prop("Temperature", "uint8", "44") + "</instance></instance>" +
                "<instance class=\"MSFT_PhysicalDisk\">" + Prop("DeviceId", "string", "1") + Prop("FriendlyName", "string", "Beta USB Device") +
                Prop("BusType", "uint16", "7") + Prop("HealthStatus", "uint16", "0") + "</instance></namespace>");
            ScanResult r = Scanner.Scan();
            Assert.Equal("Contoso", r.Machine.Manufacturer);
            // Internal disks come before USB ones, whatever their numbers.
            Assert.Equal(new[] { 3, 1 }, r.Drives.Select(d => d.Number));
            // Names are trimmed, inner runs of spaces collapsed, and the trailing " USB Device"
            // dropped.
            Assert.Equal(new[] { "Alpha SSD", "Beta" }, r.Drives.Select(d => d.Model));
            Assert.True(r.Drives[0].OperationalPredictiveFailure);
            Assert.Equal("SATA SSD", r.Drives[0].KindText);
            // The reliability temperature is checked only when the scan reports it ran elevated.
            if (r.Elevated) Assert.Equal(44, r.Drives[0].Reliability.Temperature);

            using (var s = new Shown(1400))
            {
                // Alpha's Windows status of 1 makes it the one drive that needs attention.
                Assert.StartsWith("2 drives · 1 needs attention", s.Subtitle);
                Assert.StartsWith("Alpha SSD is failing.", Shown.Get<string>(s.Of<NoticeCard>()[0], "text"));
            }

            // On a virtual machine every internal disk counts as virtual.
            Shown.Host(Machine("QEMU", "Standard PC (Q35 + ICH9, 2009)") + Storage + "<instance class=\"MSFT_PhysicalDisk\">" +
                Prop("DeviceId", "string", "0") + Prop("BusType", "uint16", "11") + "</instance></namespace>");
            // Only the machine description changes here; the same kind of disk now reads as
            // virtual.
            Assert.Equal("Virtual disk", Scanner.Scan().Drives[0].KindText);
        }

        [Fact]
        public void DemoShowsThreeDrivesNeedingAttentionFirstAndTogglesBack()
        {
            // Demo data does not read the host's disks, so only a machine description is supplied.
            Shown.Host(Machine("Contoso", "Desk 7"));
            using (var s = new Shown(1400, "--demo"))
            {
                // The subtitle and the notice both mark the data as demo.
                Assert.Equal("Demo data · 3 drives · 1 needs attention", s.Subtitle);
                Assert.StartsWith("Demo data —", Shown.Get<string>((NoticeCard)s.Cards[0], "text"));
                ScoreCard[] scores = s.Of<ScoreCard>();
                Assert.Equal(new[] { "ST1000LM035-1RK172", "Samsung SSD 970 PRO 512GB", "WD Elements 25A3" }, scores.Select(c => c.Title));
                // The three score cards follow their titles' order, and their verdicts follow the
                // drives' order.
                Assert.Equal(new[] { "Caution", "Good", "Unknown" }, scores.Select(c => Shown.Get<string>(c, "verdict")));
                Assert.IsType<ToolsCard>(s.Cards.Last());

                // Switching to the real drives leaves a Demo button in the header to come back.
                s.Click(s.Window.Header, "My drives");
                s.WaitRendered();
                Assert.False(s.Last.Demo);
                Assert.Contains(s.Window.Header.Controls.OfType<FlatButton>(), b => b.Text == "Demo");

                // Back to the demo while a slow scan still runs: the scan, finishing last, must not replace it.
                Shown.Host("<namespace name=\"root\\cimv2\">" + string.Concat(Enumerable.Repeat("<instance class=\"Win32_LogicalDiskToPartition\">" +
                    Prop("Antecedent", "string", "Disk #0, Partition #0") + "</instance>", 20000)) + "</namespace>");
                // The slow scan is timed once directly, so the wait below scales with this
                // machine's speed.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Scanner.Scan();
                int scan = (int)watch.ElapsedMilliseconds;
                // Refresh starts the slow scan and Demo is clicked while it still runs.
                s.Click(s.Window.Header, "Refresh");
                s.Click(s.Window.Header, "Demo");
                s.WaitRendered();
                // Waits three times the measured scan plus 500 ms, so the scan has had time to
                // finish before the check.
                System.Threading.Thread.Sleep(scan * 3 + 500);
                Assert.True(s.Last.Demo);
                Assert.StartsWith("Demo data · 3 drives", s.Subtitle);
            }
        }

        [Fact]
        public void DemoVariantsShowASingleFailingDriveAndAVirtualMachine()
        {
            using (var s = new Shown(1400, "--demo-variant", "one"))
            {
                Assert.StartsWith("Demo data · 1 drive · 1 needs attention", s.Subtitle);
                Assert.StartsWith("Demo data —", Shown.Get<string>(s.Of<NoticeCard>().Single(), "text"));
                // The first item of What to do belongs to the failing drive.
                Item first = Shown.Get<List<Item>>(s.Of<ItemsCard>().First(c => c.Title == "What to do"), "items")[0];
                Assert.Equal(Tone.Bad, first.Tone);
                Assert.StartsWith("Crucial MX500 500GB is failing.", first.Detail);
                ScoreCard score = s.Of<ScoreCard>().Single();
                KeyValueCard details = s.Of<KeyValueCard>().Single();
                Assert.Equal("Bad", Shown.Get<string>(score, "verdict"));
                // Score and details share a row, 3 + 9 columns.
                Assert.Equal(new[] { 3, 9 }, new[] { score.Span, details.Span });
                // Same Top means LayoutCards put both in one row.
                Assert.Equal(score.Top, details.Top);
                // Demo data opens an at-risk drive's SMART table.
                Assert.True(s.Of<AttributesCard>().Single().Expanded);
            }
            using (var s = new Shown(1400, "--demo-variant", "vm"))
            {
                Assert.StartsWith("This looks like a virtual machine", Shown.Get<string>(s.Of<NoticeCard>().Single(), "text"));
                Assert.Equal("Virtual disk", s.Last.Drives[0].KindText);
            }
        }

        [Fact]
        public void AttributeTableFoldsAndOpensAndThePageReflows()
        {
            using (var s = new Shown(1400, "--demo"))
            {
                // Demo data opens this table, so there is exactly one open table to fold.
                AttributesCard table = s.Of<AttributesCard>().Single(t => t.Expanded);
                Assert.Equal("SMART attributes", table.Title);
                CardBase next = s.Cards[System.Array.IndexOf(s.Cards, table) + 1];
                int open = table.Height, nextTop = next.Top;

                s.Click(table, "Hide attributes");
                Assert.False(table.Expanded);
                Assert.True(table.Height < open);
                // The next card moves up by exactly the height the table lost, so the page was
                // laid out again.
                Assert.Equal(nextTop - (open - table.Height), next.Top);

                s.Click(table, "Show all attributes");
                // Opening the table again restores its first height.
                Assert.Equal(open, table.Height);
            }
        }

        [Fact]
        public void RecommendationsFollowTheDemoDrivesAndActionsBuildSiteAddresses()
        {
            using (var s = new Shown(1400, "--demo"))
            {
                List<Item> items = Shown.Get<List<Item>>(s.Of<ItemsCard>().First(c => c.Title == "What to do"), "items");
                Assert.Equal(new[] { "Back up your files now", "Plan to replace ST1000LM035-1RK172", "C: is almost full (92%)",
                    "Free up space on C:", "Learn what the numbers mean" }, items.Select(i => i.Title));
                // 1.08 TB used inside needs the 2 TB size.
                Assert.Contains("an external drive of 2\u00A0TB or more", items[0].Detail);
                Assert.Equal(ButtonKind.Primary, items[0].ActionKind);
                Assert.Equal("See SSDs that fit", items[1].ActionText);
            }
            // A null value drops its key from the query, leaving only type.
            Assert.Equal("https://lanmelio.com/go/external-drive?type=hdd", SiteLinks.Go("external-drive", SiteLinks.P("size", null, "type", "hdd")));
            Dictionary<string, string> q = SiteLinks.Machine(new MachineInfo { Manufacturer = "LENOVO", Model = "81Y4", ProductCode = "81Y4", OsName = "Windows" });
            q["form"] = "m2 2280";
            // The space in the form value is encoded as %20 in the address.
            Assert.Equal("https://lanmelio.com/go/ssd?maker=LENOVO&model=81Y4&form=m2%202280", SiteLinks.Go("ssd", q));
            // A null machine gives an empty dictionary rather than throwing.
            Assert.Empty(SiteLinks.Machine(null));
        }

        [Fact]
        public void FailedAndEmptyScansShowTheirMessages()
        {
            // A partition reference past int makes the volume trace throw.
            Shown.Host("<namespace name=\"root\\cimv2\"><instance class=\"Win32_LogicalDiskToPartition\">" +
                Prop("Antecedent", "string", "Disk #99999999999, Partition #0") + Prop("Dependent", "string", "DeviceID=\"C:\"") + "</instance></namespace>");
            using (var s = new Shown(1400))
            {
                // A scan that throws shows a message card, and its Show demo action switches to
                // demo data.
                Assert.Equal("Could not read the drives", Shown.Get<string>(s.Message, "heading"));
                s.Click(s.Message, "Show demo");
                s.WaitRendered();
                Assert.True(s.Last.Demo);
            }

            // Only a machine is described and no disks, so the scan finds nothing.
            Shown.Host(Machine("Contoso", "Desk 7"));
            using (var s = new Shown(1400))
            {
                Assert.Equal("No drives found", Shown.Get<string>(s.Message, "heading"));
                Assert.StartsWith("Windows didn't list any physical drives.", Shown.Get<string>(s.Message, "text"));
            }
            // A machine description taken as virtual changes the empty-scan text.
            Shown.Host(Machine("Microsoft Corporation", "Virtual Machine"));
            using (var s = new Shown(1400))
            {
                Assert.StartsWith("This looks like a virtual machine.", Shown.Get<string>(s.Message, "text"));
            }
        }

        [Fact]
        public void WidthsGiveWideMediumAndNarrowSpans()
        {
            using (var s = new Shown(1400, "--demo"))
            {
                ScoreCard[] scores = s.Of<ScoreCard>();
                // At the first size, the three score cards and the stat cards take 4 of 12 columns
                // each.
                Assert.Equal(new[] { 4, 4, 4 }, scores.Select(c => c.Span));
                Assert.Equal(new[] { 4, 4, 4 }, s.Of<StatCard>().Select(c => c.Span));

                Shown.On(() => s.Window.ClientSize = new Size(900, 900));
                // At 900 the spans become 6, 6 and 12, so the first two share a row and the third
                // gets one alone.
                Assert.Equal(new[] { 6, 6, 12 }, scores.Select(c => c.Span));
                Assert.Equal(scores[0].Top, scores[1].Top);

                // Narrow: every card takes a whole row.
                Shown.On(() => s.Window.ClientSize = new Size(600, 900));
                // At 600 the inner width is below S(640), so every card starts at the margin with
                // the full width.
                Assert.Equal(scores[0].Left, scores[1].Left);
                Assert.Equal(scores[0].Width, scores[2].Width);
                Assert.True(scores[1].Top > scores[0].Bottom);
            }
        }
    }
}
