/*
 * Builds the main Disk Health window. Start runs a drive scan, or builds demo data, through
 * RunAsync and passes the ScanResult to Render; if that fails it shows an error card with retry
 * and demo actions. Render sorts the drives by severity and keeps a parallel list of assessments.
 * It then fills pooled cards for scores, details, volumes, findings and attribute tables, and adds
 * a notice and a list of recommendations. ApplySpans sets card widths again only when the layout
 * mode changes on resize or theme change. Recommendations attach shopping, settings and restart
 * actions, and each suggested drive size is rounded up to a fixed step by Nice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Invariant culture for every number formatted here, so percentages, temperatures and raw
        /// values do not change with the user's locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// SSD capacity steps in decimal GB. They must stay ascending, because Nice returns the
        /// first step that covers a target.
        /// </summary>
        static readonly int[] SsdSizes = new int[] { 256, 500, 1000, 2000, 4000, 8000 };
        /// <summary>
        /// External drive capacity steps in decimal GB. Nice needs them in ascending order, as with
        /// SsdSizes.
        /// </summary>
        static readonly int[] ExternalSizes = new int[] { 500, 1000, 2000, 4000, 5000, 8000, 12000, 16000, 20000 };

        readonly string[] args;
        /// <summary>
        /// Kept so ToggleDemo can change its glyph and label after the header is built.
        /// </summary>
        readonly FlatButton demoButton;

        /// <summary>
        /// Card pools indexed by drive or volume position. Pool only ever adds to them, so cards
        /// are created once and reused across renders. Only the cards added to the list passed to
        /// ShowCards are shown.
        /// </summary>
        readonly List<ScoreCard> scores = new List<ScoreCard>();
        readonly List<KeyValueCard> details = new List<KeyValueCard>();
        readonly List<ItemsCard> findings = new List<ItemsCard>();
        readonly List<AttributesCard> tables = new List<AttributesCard>();
        readonly List<StatCard> volumeCards = new List<StatCard>();
        readonly NoticeCard notice;
        readonly ItemsCard recs;
        readonly ToolsCard tools;

        /// <summary>
        /// Cards of the current render whose Span ApplySpans sets. Start and Render clear them, and
        /// while they are empty OnResize and OnThemeChanged do nothing.
        /// </summary>
        readonly List<ScoreCard> curScores = new List<ScoreCard>();
        readonly List<StatCard> curVolumes = new List<StatCard>();
        /// <summary>
        /// Set only when exactly one drive is shown. ApplySpans then puts this card on the same row
        /// as the single score card.
        /// </summary>
        KeyValueCard curSingleKv;
        /// <summary>
        /// Last layout mode that ApplySpans applied. The value -1 makes the next call recompute the
        /// spans whatever the mode is.
        /// </summary>
        int spanMode = -1;

        /// <summary>
        /// Most recent result passed to Render. OpenSsdLink reads its Machine.
        /// </summary>
        ScanResult last;
        bool demo;
        /// <summary>
        /// Demo variant taken from the command line. Start uses it for one load only.
        /// </summary>
        string demoVariant;

        public MainWindow(string[] args) : base(MarkGlyph.Disk)
        {
            // A null argument array becomes empty, so HasFlag, Option and the filter in
            // RestartAsAdmin always have an array to read.
            this.args = args ?? new string[0];
            demo = KitProgram.HasFlag(this.args, "--demo");
            demoVariant = KitProgram.Option(this.args, "--demo-variant");
            InitialSize = new Size(1240, 860);
            PrivacyText = "Disk Health reads drive health data (SMART and the NVMe health log), drive models and volume sizes on this PC. It never reads serial numbers, file names or personal data, and nothing is uploaded. Shopping and guide links open lanmelio.com in your browser with only the drive type and size and your PC model.";

            AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary, "Read the drives again (F5)", Start);
            // The label and glyph name the mode the button switches to: "My drives" while the demo
            // is shown, "Demo" otherwise.
            demoButton = AddHeaderButton(demo ? "My drives" : "Demo", demo ? Glyphs.HardDrive : Glyphs.Play, ButtonKind.Secondary, "Switch between sample data and your own drives", ToggleDemo);
            AddStandardButtons("/apps/disk-health");

            // The notice, recommendations and tools cards are built once here and reused by every
            // render.
            notice = new NoticeCard(T);
            recs = new ItemsCard(T, "What to do");
            tools = new ToolsCard(T, this);
        }

        protected override void OnShown(EventArgs e)
        {
            // The first read starts once the window is shown, not in the constructor.
            base.OnShown(e);
            Start();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 is handled at form level so it triggers a refresh whatever control has focus.
            // Returning true marks the key as handled.
            if (keyData == Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void ToggleDemo()
        {
            // Flips the mode, relabels the button to name the other mode, then reloads.
            demo = !demo;
            demoButton.Glyph = demo ? Glyphs.HardDrive : Glyphs.Play;
            Header.Relabel(demoButton, demo ? "My drives" : "Demo");
            Start();
        }

        void Start()
        {
            // Clearing the current card lists stops OnResize from changing spans or relaying out
            // old cards while the busy view is shown.
            curScores.Clear();
            curVolumes.Clear();
            curSingleKv = null;
            SetSubtitle(demo ? "Demo data" : "Reading your drives…");
            ShowBusy(demo ? "Loading the demo" : "Reading your drives",
                "Checking SMART and NVMe health data. This takes a few seconds.");
            // Fields are copied into locals so the work lambda sees the values from when Start was
            // called. A set variant takes precedence even when demo is off. demoVariant is then
            // cleared, so Refresh and later loads use the plain demo or a real scan.
            bool useDemo = demo;
            string variant = demoVariant;
            demoVariant = null;
            RunAsync(() => variant != null ? DemoData.Create(variant) : (useDemo ? DemoData.Create() : Scanner.Scan()),
                Render,
                ex =>
                {
                    // Error path: the failure is logged and an error card offers "Try again",
                    // which calls Start, and "Show demo".
                    KitProgram.LogError(ex);
                    MessageCard m = ShowMessage(Tone.Bad, "Could not read the drives", ex.Message);
                    m.AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
                    m.AddAction("Show demo", ButtonKind.Secondary, Glyphs.Play, ShowDemo);
                    ContentReady();
                });
        }

        void ShowDemo()
        {
            // Switches to the demo only when it is not already shown. In demo mode this is a
            // no-op.
            if (!demo) ToggleDemo();
        }

        /// <summary>
        /// Adds make() results until the list has an element at index, then returns that element.
        /// Example: a list of 2 with index 4 gets 3 new items, and item 4 is returned.
        /// </summary>
        static T Pool<T>(List<T> list, int index, Func<T> make)
        {
            while (list.Count <= index) list.Add(make());
            return list[index];
        }

        void Render(ScanResult r)
        {
            last = r;

            // With no drives a message card replaces all other cards. Its wording depends on
            // whether Machine reports a virtual machine.
            if (r.Drives.Count == 0)
            {
                SetSubtitle("No drives found");
                MessageCard m = ShowMessage(Tone.Info, "No drives found",
                    r.Machine != null && r.Machine.IsVirtualMachine
                        ? "This looks like a virtual machine. Its virtual disks don't report health data — the real drives belong to the host computer."
                        : "Windows didn't list any physical drives. Try again, or open the demo to see what the app shows.");
                m.AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, ShowDemo);
                m.AddAction("Try again", ButtonKind.Secondary, Glyphs.Refresh, Start);
                ContentReady();
                return;
            }

            // Drives are ordered failing, then at risk, then with health data, then without.
            // OrderBy is stable, so ties keep scan order. Rewriting r.Drives in this order keeps
            // r.Drives[i] and assessments[i] parallel. SetNotice, Recommendations and the loops below
            // all rely on that shared index.
            var pairs = r.Drives.Select(d => new KeyValuePair<Drive, Assessment>(d, Health.Assess(d))).OrderBy(p =>
                p.Value.Failing ? 0 : p.Value.AtRisk ? 1 : (p.Key.HasHealthData ? 2 : 3)).ToList();
            // Clearing and refilling changes the result's own list in place, so last and the
            // actions bound to r later see the sorted order.
            r.Drives.Clear();
            r.Drives.AddRange(pairs.Select(p => p.Key));
            List<Assessment> assessments = pairs.Select(p => p.Value).ToList();
            int atRisk = assessments.Count(a => a.AtRisk);
            int count = r.Drives.Count;
            bool anyHealth = r.Drives.Any(d => d.HasHealthData);

            // Middle part of the subtitle: exactly one drive at risk gives "1 needs attention",
            // two give "2 need attention". With none at risk it depends on whether any drive has
            // health data.
            string sub = (r.Demo ? "Demo data · " : "") + Fmt.Plural(count, "drive", "drives") + " · " +
                (atRisk == 1 ? "1 needs attention" : atRisk > 1 ? atRisk + " need attention" : (anyHealth ? "no drive problems found" : "no health data available")) +
                (r.Elevated ? " · administrator" : "");
            SetSubtitle(sub);

            var cards = new List<CardBase>();

            // The notice is shown only when SetNotice returns true, and it is then the first card.
            if (SetNotice(r, assessments)) cards.Add(notice);

            curScores.Clear();
            curVolumes.Clear();
            curSingleKv = null;

            // With a single drive, its score card is titled "Health" and its details card comes
            // right after it. With several drives, the details cards are added later beside each
            // drive's findings.
            for (int i = 0; i < count; i++)
            {
                ScoreCard sc = Pool(scores, i, () => new ScoreCard(T, "Health"));
                FillScore(sc, r.Drives[i], assessments[i], count == 1);
                curScores.Add(sc);
                cards.Add(sc);

                if (count == 1)
                {
                    KeyValueCard det = Pool(details, 0, () => new KeyValueCard(T, "Details"));
                    FillDetails(det, r.Drives[0], assessments[0], r.Elevated);
                    curSingleKv = det;
                    cards.Add(det);
                }
            }

            // The Windows volume comes first, then the others in drive-letter order.
            List<Volume> vols = r.Volumes.OrderBy(v => v.IsWindows ? 0 : 1).ThenBy(v => v.Letter).ToList();
            for (int i = 0; i < vols.Count; i++)
            {
                StatCard vc = Pool(volumeCards, i, () => new StatCard(T, "Volume"));
                FillVolume(vc, vols[i], r);
                curVolumes.Add(vc);
                cards.Add(vc);
            }

            // The card set is new, so spanMode is reset to make ApplySpans run even if the window
            // width kept the same mode.
            spanMode = -1;
            ApplySpans();

            // Recommendations come after the score and volume cards and before the per-drive
            // sections.
            recs.SetItems(Recommendations(r, assessments));
            cards.Add(recs);

            // Per-drive sections follow the severity order: details (only with several drives),
            // findings, then the attribute table when there is one. Each is full width (12).
            for (int i = 0; i < count; i++)
            {
                Drive d = r.Drives[i];
                Assessment a = assessments[i];

                ItemsCard fc = Pool(findings, i, () => new ItemsCard(T, "Health findings"));
                // Reset because the card may come from the pool with values from an earlier
                // render.
                fc.TitleNote = null;
                fc.SetItems(a.Findings.Select(x => new Item(x.Tone, x.Title, x.Detail) { Value = x.Value, Glyph = x.Glyph }));
                if (count > 1)
                {
                    // With several drives, details[i] is used for drive i. In the single-drive
                    // case details[0] was already filled above.
                    KeyValueCard more = Pool(details, i, () => new KeyValueCard(T, "Details"));
                    FillDetails(more, d, a, r.Elevated);
                    more.Span = 12;
                    cards.Add(more);
                }
                fc.Span = 12;
                cards.Add(fc);

                AttributesCard t = Pool(tables, i, () => new AttributesCard(T));
                // The table is added only when FillTable found an NVMe health log or SMART
                // attributes.
                if (FillTable(t, d))
                {
                    t.Span = 12;
                    // It starts expanded only in the demo, for an at-risk drive that has SMART
                    // attributes. In every other case it starts collapsed.
                    t.SetExpanded(r.Demo && d.Attributes != null && assessments[i].AtRisk);
                    cards.Add(t);
                }
            }

            cards.Add(tools);

            ShowCards(cards.ToArray());
            ContentReady();
        }

        /// <summary>
        /// Returns 0 for wide, 1 for medium and 2 for narrow. The width is the client width minus
        /// the scrollbar and minus 22 scaled units of padding per side, with a floor of 280.
        /// Example, with T.S returning its argument: 1240 − 17 − 44 = 1179, which is 1000 or more,
        /// so the mode is 0. ApplySpans treats only mode 1 differently, so modes 0 and 2 get the
        /// same spans.
        /// </summary>
        int LayoutMode()
        {
            int usable = ClientSize.Width - Native.ScrollBarWidth(T.Dpi);
            int content = Math.Max(T.S(280), usable - T.S(22) * 2);
            if (content < T.S(640)) return 2;
            if (content < T.S(1000)) return 1;
            return 0;
        }

        /// <summary>
        /// Span in a 12-column row. per is 2 in medium mode, and otherwise count clamped to 1..4.
        /// Cards in a last, partly filled row share the whole width. Example, wide with 5 cards:
        /// per 4 and rem 1, so the first four get 3 and the fifth gets 12. Medium with 3 cards
        /// gives 6, 6, 12.
        /// </summary>
        static int RowSpan(int i, int count, bool medium)
        {
            int per = medium ? 2 : Math.Min(4, Math.Max(1, count));
            int rem = count % per;
            if (rem != 0 && i >= count - rem) return 12 / rem;
            return 12 / per;
        }

        /// <summary>
        /// Returns true only when the mode changed and spans were reassigned, so callers relayout
        /// only then.
        /// </summary>
        bool ApplySpans()
        {
            int mode = LayoutMode();
            if (mode == spanMode) return false;
            spanMode = mode;
            bool medium = mode == 1;
            if (curScores.Count == 1 && curSingleKv != null)
            {
                // One drive: score card plus details card fill one row, 3 + 9 wide or 6 + 6 in
                // medium mode.
                curScores[0].Span = medium ? 6 : 3;
                curSingleKv.Span = medium ? 6 : 9;
            }
            else
            {
                for (int i = 0; i < curScores.Count; i++)
                    curScores[i].Span = RowSpan(i, curScores.Count, medium);
            }
            for (int i = 0; i < curVolumes.Count; i++)
                curVolumes[i].Span = RowSpan(i, curVolumes.Count, medium);
            return true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Skipped when nothing is rendered or the window is minimized, so the shrunken client
            // size does not switch the layout.
            if (curScores.Count > 0 && WindowState != FormWindowState.Minimized && ApplySpans()) Relayout();
        }

        protected override void OnThemeChanged()
        {
            base.OnThemeChanged();
            // Forces a recompute, since LayoutMode measures sizes through T.
            spanMode = -1;
            if (curScores.Count > 0 && ApplySpans()) Relayout();
        }

        /// <summary>
        /// Picks the first matching notice in priority order: demo, a failing drive, no health data
        /// at all, then drives that need elevation. Returns whether a notice was set. Drives are
        /// already sorted, so FindIndex names the first failing drive in that order.
        /// </summary>
        bool SetNotice(ScanResult r, List<Assessment> assessments)
        {
            if (r.Demo)
            {
                notice.Set(Tone.Info, "Demo data — a sample laptop with an NVMe SSD, an ageing hard disk and a USB backup drive. Nothing here comes from your PC.", "Check my drives", ToggleDemo);
                return true;
            }
            int failing = assessments.FindIndex(a => a.Failing);
            if (failing >= 0)
            {
                notice.Set(Tone.Bad, r.Drives[failing].ShortName + " is failing. Back up your files now, before it stops working.",
                    "Find a backup drive", () => OpenBackupLink(r));
                return true;
            }
            bool anyHealth = r.Drives.Any(d => d.HasHealthData);
            if (!anyHealth)
            {
                // Treated as a virtual machine if Machine says so or if every drive is virtual.
                bool vmAll = (r.Machine != null && r.Machine.IsVirtualMachine) || r.Drives.All(d => d.IsVirtual);
                notice.Set(Tone.Info, vmAll
                        ? "This looks like a virtual machine: virtual disks have no SMART data, the real drives belong to the host. The demo shows what the app reports on a real PC."
                        : "Your drives didn't share health data with Windows" + (r.Elevated ? "." : " — restarting as administrator may help.") + " The demo shows what the app reports when data is available.",
                    "Show demo", ShowDemo);
                return true;
            }
            if (!r.Elevated && r.Drives.Any(LimitedInternal))
            {
                notice.Set(Tone.Info, "Some drives only share their health data with administrators. Restart the app as administrator to read everything.",
                    "Restart as administrator", RestartAsAdmin);
                return true;
            }
            return false;
        }

        static bool LimitedInternal(Drive d)
        {
            // True for an internal, non-virtual, non-card drive without health data, which is the
            // case where restarting as administrator is suggested.
            return !d.HasHealthData && !d.IsUsb && !d.IsVirtual && !d.IsCard;
        }

        static void FillScore(ScoreCard s, Drive d, Assessment a, bool single)
        {
            // A single drive's card is titled "Health", since its details card carries the drive
            // name. When Score is null, "?" is shown as the value.
            s.Title = single ? "Health" : d.ShortName;
            string letters = d.Letters;
            string sub = d.KindText + " · " + Fmt.Bytes(d.SizeBytes) + (letters.Length > 0 ? " · " + letters : "");
            s.Set(a.Score,
                a.Score.HasValue ? a.Score.Value.ToString("0", C) + "%" : "?",
                a.Verdict, a.Tone, sub + "\n" + a.Reason);
        }

        static string FormFactorText(Drive d)
        {
            // Maps only these FormFactor codes. Any other code gives null, and the Interface row
            // then shows the interface alone.
            switch (d.FormFactor)
            {
                case 2: return "3.5-inch";
                case 3: return "2.5-inch";
                case 4: return "1.8-inch";
                case 6: return "mSATA";
                case 7: return "M.2";
                default: return null;
            }
        }

        /// <summary>
        /// The reasons are checked in order and the first match wins. For example, a USB drive
        /// without data gets the adapter text, never the administrator hint.
        /// </summary>
        static string MissingText(Drive d, bool elevated)
        {
            if (d.IsUsb && !d.HasHealthData) return "— (not available through this USB adapter)";
            if (d.IsVirtual) return "— (virtual disk)";
            if (d.IsCard) return "— (not reported by memory cards)";
            if (!elevated && !d.HasHealthData && !d.IsUsb) return "— (run as administrator for full SMART data)";
            return "— (not reported by the drive)";
        }

        static void FillDetails(KeyValueCard kv, Drive d, Assessment a, bool elevated)
        {
            kv.Title = d.ShortName;
            kv.Clear();
            // Rpm is appended only for a hard disk with a value above 1. A null Rpm makes the
            // comparison false, so .Value is never read on null.
            kv.Add("Type", d.KindText + (d.IsHdd && d.Rpm > 1 ? " · " + d.Rpm.Value.ToString(C) + " rpm" : ""));
            string ff = FormFactorText(d);
            kv.Add("Interface", d.InterfaceText + (ff != null ? " · " + ff : ""));
            kv.Add("Capacity", Fmt.Bytes(d.SizeBytes));
            kv.Add("Drive letters", d.Volumes.Count > 0 ? d.Letters : "None");
            if (a.TemperatureC != null)
            {
                int t = a.TemperatureC.Value;
                // Limits are shown only when the drive supplied them. Either way, the tone
                // compares against TempCritC first, then TempWarnC.
                string limits = a.TempLimitsFromDrive ? "  ·  warning " + Fmt.Celsius(a.TempWarnC) + ", critical " + Fmt.Celsius(a.TempCritC) : "";
                kv.Add("Temperature", Fmt.Celsius(t) + limits, t >= a.TempCritC ? Tone.Bad : t >= a.TempWarnC ? Tone.Warn : Tone.Good);
            }
            else kv.Add("Temperature", MissingText(d, elevated));
            kv.Add("Power-on time", a.PowerOnHours.HasValue ? Fmt.Age(a.PowerOnHours.Value) + " (" + Health.N(a.PowerOnHours.Value) + " h)" : MissingText(d, elevated));
            if (a.WearUsed.HasValue)
                kv.Add("Wear", a.WearUsed.Value + "% used (drive's estimate)", a.WearUsed.Value >= 100 ? Tone.Bad : a.WearUsed.Value >= 80 ? Tone.Warn : Tone.Neutral);
            if (a.BytesWritten.HasValue)
                kv.Add("Data written", (a.BytesWrittenApprox ? "≈ " : "") + Fmt.Bytes((long)Math.Min(a.BytesWritten.Value, 9e18)));
            if (d.IsSsd && a.BytesWritten.HasValue && a.RatedTbw > 0)
            {
                // Fraction of the rated endurance: bytes written / 1e12 / RatedTbw. Example:
                // 150e12 bytes against a 600 TB rating gives 0.25, shown as "≈ 25% used of a
                // typical 600 TB rating". The RatedTbw > 0 check avoids dividing by zero.
                double used = a.BytesWritten.Value / 1e12 / a.RatedTbw;
                kv.Add("Endurance (rough)", "≈ " + Math.Round(used * 100).ToString("0", C) + "% used of a typical " + a.RatedTbw.ToString("0", C) + " TB rating", used >= 1 ? Tone.Warn : Tone.Neutral);
            }
            if (a.PowerCycles.HasValue) kv.Add("Power cycles", Health.N(a.PowerCycles.Value));
            if (a.UnsafeShutdowns.HasValue) kv.Add("Unsafe shutdowns", Health.N(a.UnsafeShutdowns.Value));
            if (!string.IsNullOrEmpty(d.Firmware)) kv.Add("Firmware", d.Firmware);
            string ws = Health.WindowsStatusText(d.HealthStatus);
            // Only status values 2 and 1 get a colour, and rows appear only when WindowsStatusText
            // returns text.
            if (ws != null) kv.Add("Windows status", ws, d.HealthStatus == 2 ? Tone.Bad : d.HealthStatus == 1 ? Tone.Warn : Tone.Neutral);
            kv.Add("Health data from", Health.SourceText(d));
        }

        static void FillVolume(StatCard sc, Volume v, ScanResult r)
        {
            // Name priority: Windows, then the label shortened to 20 characters, then "Removable"
            // or "Local disk".
            string name = v.IsWindows ? "Windows" : !string.IsNullOrEmpty(v.Label) ? Fmt.Short(v.Label, 20) : v.IsRemovable ? "Removable" : "Local disk";
            sc.Label = v.Letter + ": · " + name;
            double fu = v.UsedFraction;
            // Used fraction of 0.95 or more is Bad, above 0.9 is Warn. The chip says "Full" from
            // 0.97 up. Example: 0.96 shows "96%" with a Bad tone and an "Almost full" chip.
            Tone tone = fu >= 0.95 ? Tone.Bad : (fu > 0.9 ? Tone.Warn : Tone.Neutral);
            Drive disk = r.Drives.FirstOrDefault(x => x.Number == v.DiskNumber);
            string sub = Fmt.Bytes(v.FreeBytes) + " free of " + Fmt.Bytes(v.SizeBytes) + (disk != null ? " · " + disk.ShortName : "");
            sc.Set(Math.Round(fu * 100).ToString("0", C) + "%", "full", sub, tone);
            sc.ChipText = fu >= 0.97 ? "Full" : (fu > 0.9 ? "Almost full" : null);
            sc.Fraction = fu;
        }

        static bool FillTable(AttributesCard t, Drive d)
        {
            // An NVMe health log takes precedence over SMART attributes. The method returns false
            // when the drive has neither.
            if (d.Nvme != null)
            {
                NvmeHealth h = d.Nvme;
                var rows = new List<TableRow>();
                // Any nonzero critical-warning byte is marked Bad and shown as two hex digits.
                rows.Add(new TableRow(h.CriticalWarning != 0 ? Tone.Bad : Tone.Neutral, "Critical warning", "0x" + h.CriticalWarning.ToString("X2", C)));
                rows.Add(new TableRow(Tone.Neutral, "Composite temperature", !Health.PlausibleTemp(h.TemperatureC) ? "— (not reported)" : Fmt.Celsius(h.TemperatureC.Value)));
                // Spare below the threshold is Bad only when the threshold is nonzero.
                rows.Add(new TableRow(h.SpareThreshold > 0 && h.AvailableSpare < h.SpareThreshold ? Tone.Bad : Tone.Neutral, "Available spare", h.AvailableSpare + "%"));
                rows.Add(new TableRow(Tone.Neutral, "Available spare threshold", h.SpareThreshold + "%"));
                rows.Add(new TableRow(h.PercentageUsed >= 100 ? Tone.Warn : Tone.Neutral, "Percentage used", h.PercentageUsed + "%"));
                rows.Add(new TableRow(Tone.Neutral, "Data units read", Health.N(h.DataUnitsRead) + "  (" + Fmt.Bytes((long)Math.Min(h.BytesRead, 9e18)) + ")"));
                rows.Add(new TableRow(Tone.Neutral, "Data units written", Health.N(h.DataUnitsWritten) + "  (" + Fmt.Bytes((long)Math.Min(h.BytesWritten, 9e18)) + ")"));
                rows.Add(new TableRow(Tone.Neutral, "Host read commands", Health.N(h.HostReadCommands)));
                rows.Add(new TableRow(Tone.Neutral, "Host write commands", Health.N(h.HostWriteCommands)));
                rows.Add(new TableRow(Tone.Neutral, "Controller busy time", Health.N(h.ControllerBusyMinutes) + " min"));
                rows.Add(new TableRow(Tone.Neutral, "Power cycles", Health.N(h.PowerCycles)));
                rows.Add(new TableRow(Tone.Neutral, "Power-on hours", Health.N(h.PowerOnHours)));
                rows.Add(new TableRow(Tone.Neutral, "Unsafe shutdowns", Health.N(h.UnsafeShutdowns)));
                rows.Add(new TableRow(h.MediaErrors > 0 ? Tone.Warn : Tone.Neutral, "Media and data integrity errors", Health.N(h.MediaErrors)));
                rows.Add(new TableRow(Tone.Neutral, "Error information log entries", Health.N(h.ErrorLogEntries)));
                rows.Add(new TableRow(Tone.Neutral, "Warning temperature time", Health.N(h.WarningTempMinutes) + " min"));
                rows.Add(new TableRow(h.CriticalTempMinutes > 0 ? Tone.Warn : Tone.Neutral, "Critical temperature time", Health.N(h.CriticalTempMinutes) + " min"));
                // The description counts the rows built above, which is 17.
                t.SetData("NVMe health log", "All " + rows.Count + " values of the drive's SMART / health information log (page 02h).",
                    "Show all values", "Hide values", new[] { "Field", "Value" }, new float[] { 1.3f, 1f }, new[] { false, true }, rows);
                return true;
            }
            if (d.Attributes != null && d.Attributes.Count > 0)
            {
                var rows = new List<TableRow>();
                foreach (SmartAttribute s in d.Attributes.OrderBy(x => x.Id))
                {
                    Tone tone = Tone.Neutral;
                    // An attribute fails only with a positive threshold and a current value at or
                    // below it. A threshold of 0 or null never counts as failed.
                    bool failed = s.Threshold != null && s.Threshold.Value > 0 && s.Current <= s.Threshold.Value;
                    // Low 24 bits of Raw32 used as a count. Example: Raw32 0x01000005 gives 5.
                    long rv = s.Raw32 & 0xFFFFFFL;
                    // Tone precedence: a failed threshold, then counts for attributes 5, 197 and
                    // 198 (Bad above 50), then any nonzero raw value for the other listed IDs.
                    // Attribute 10 counts only on hard disks.
                    if (failed) tone = s.PreFail ? Tone.Bad : Tone.Warn;
                    else if ((s.Id == 5 || s.Id == 197 || s.Id == 198) && rv > 0) tone = rv > 50 ? Tone.Bad : Tone.Warn;
                    else if ((s.Id == 187 || s.Id == 184 || s.Id == 199 || (s.Id == 10 && d.IsHdd)) && s.Raw32 > 0) tone = Tone.Warn;
                    rows.Add(new TableRow(tone, s.Id.ToString(C), SmartNames.Name(s.Id), s.Current.ToString(C), s.Worst.ToString(C), s.Threshold == null ? "—" : s.Threshold.Value.ToString(C), RawText(s)));
                }
                // Note appended when thresholds could not be read.
                string warn = d.ThresholdsRead ? "" : " Thresholds need administrator rights.";
                t.SetData("SMART attributes", rows.Count + " attributes read from the drive. Current and Worst are the drive's own 0–100 (or 0–253) scores; lower is worse." + warn,
                    "Show all attributes", "Hide attributes",
                    new[] { "ID", "Attribute", "Current", "Worst", "Threshold", "Raw value" },
                    new float[] { 0f, 1f, 0f, 0f, 0f, 0f }, new[] { false, false, true, true, true, true }, rows);
                return true;
            }
            return false;
        }

        static string RawText(SmartAttribute s)
        {
            // For attributes 194 and 190 the low byte is shown as °C when it is between 1 and 119.
            // Otherwise these IDs fall through to the general format. Example: low byte 0x1E shows
            // "30 °C".
            if (s.Id == 194 || s.Id == 190)
            {
                long v = s.Raw & 0xFF;
                if (v > 0 && v < 120) return v.ToString(C) + " °C";
            }
            int[] plain = new int[] { 9, 225, 233, 234, 240, 241, 242, 243, 246, 247, 248, 249 };
            // Raw values over 32 bits are shown as 12 hex digits, unless the ID is in the plain
            // list. Everything else gets thousands separators.
            if (s.Raw > 0xFFFFFFFFL && !plain.Contains(s.Id)) return "0x" + s.Raw.ToString("X12", C);
            return s.Raw.ToString("N0", C);
        }

        /// <summary>
        /// Returns the first step that is at least 97% of the target, so targets just over a step
        /// stay on it, or the largest step if none is. Example with SsdSizes: 980 gives 1000, 2100
        /// gives 4000 (2000 &lt; 2037), and 9000 gives 8000.
        /// </summary>
        static int Nice(double gb, int[] sizes)
        {
            foreach (int s in sizes) if (s >= gb * 0.97) return s;
            return sizes[sizes.Length - 1];
        }

        static int CapacityGb(Drive d)
        {
            // Capacity in decimal GB, rounded to the nearest whole number.
            return (int)Math.Round(d.SizeBytes / 1e9);
        }

        static string Sz(long bytes)
        {
            // Non-breaking spaces keep a size such as a number and its unit on one line in
            // recommendation text.
            return Fmt.Bytes(bytes).Replace(' ', '\u00A0');
        }

        static string Gb(int gb)
        {
            return Sz(gb * 1000000000L);
        }

        static bool IsInternal(Drive d)
        {
            // A null drive is not internal.
            return d != null && !d.IsUsb && !d.IsCard && !d.Removable;
        }

        long InternalUsed(ScanResult r)
        {
            // Sums the used bytes of non-removable volumes that sit on internal drives. The Drive
            // is found by disk number, and a fresh Drive is used when none matches.
            return r.Volumes.Where(v => !v.IsRemovable && IsInternal(r.Drives.FirstOrDefault(d => d.Number == v.DiskNumber) ?? new Drive())).Sum(v => v.UsedBytes);
        }

        int BackupSize(ScanResult r)
        {
            long used = InternalUsed(r);
            // Returns 0 when nothing is used, so callers drop the size.
            if (used <= 0) return 0;
            // Allows 25% room to grow. Example: 700 GB used gives 875, which rounds up to 1000.
            return Nice(used / 1e9 * 1.25, ExternalSizes);
        }

        void OpenBackupLink(ScanResult r)
        {
            int size = BackupSize(r);
            // A known size of 1000 GB or less asks for an SSD, and anything else for an HDD. When
            // the size is 0, null is passed for size and "hdd" for type.
            Links.Open(this, SiteLinks.Go("external-drive", SiteLinks.P("size", size > 0 ? size.ToString(C) : null, "type", size > 0 && size <= 1000 ? "ssd" : "hdd")));
        }

        void OpenSsdLink(Drive d, int sizeGb)
        {
            MachineInfo m = last != null ? last.Machine : null;
            Dictionary<string, string> q = SiteLinks.Machine(m);
            q["interface"] = d.IsNvme ? "nvme" : "sata";
            // Form: an NVMe drive in a known non-laptop machine gets m2-2280, and other NVMe
            // drives get none. A SATA drive gets m2-2280 for FormFactor 7 and 2.5in otherwise.
            string form = d.IsNvme ? (m != null && !m.IsLaptop ? "m2-2280" : null) : (d.FormFactor == 7 ? "m2-2280" : "2.5in");
            if (form != null) q["form"] = form;
            q["size"] = sizeGb.ToString(C);
            q["current"] = CapacityGb(d).ToString(C);
            Links.Open(this, SiteLinks.Go("ssd", q));
        }

        void OpenExternalLink(int sizeGb, string type)
        {
            Links.Open(this, SiteLinks.Go("external-drive", SiteLinks.P("size", sizeGb.ToString(C), "type", type)));
        }

        /// <summary>
        /// Builds the items in a fixed order: the backup item first, replacements for at-risk
        /// drives, nearly full volumes, moving Windows to an SSD, restart as administrator, and the
        /// guide last.
        /// </summary>
        List<Item> Recommendations(ScanResult r, List<Assessment> assessments)
        {
            var items = new List<Item>();
            var atRisk = new List<int>();
            // Indices follow Render's order, so atRisk[0] is a failing drive whenever any drive is
            // failing.
            for (int i = 0; i < r.Drives.Count; i++) if (assessments[i].AtRisk) atRisk.Add(i);
            bool failing = atRisk.Any(i => assessments[i].Failing);
            long used = InternalUsed(r);
            int backup = BackupSize(r);
            // Picks the USB volume on a drive not at risk that could hold all internal data,
            // preferring the one with the most free space.
            Volume ext = r.Volumes.Where(v =>
            {
                Drive dk = r.Drives.FirstOrDefault(x => x.Number == v.DiskNumber);
                // Looking up the assessment through IndexOf depends on r.Drives and assessments sharing
                // order, which Render sets up.
                return dk != null && dk.IsUsb && !assessments[r.Drives.IndexOf(dk)].AtRisk && v.FreeBytes >= used && used > 0;
            }).OrderByDescending(v => v.FreeBytes).FirstOrDefault();
            string body = used > 0
                ? "You have about " + Sz(used) + " on your internal drives — an external drive of " + Gb(backup) + " or more holds a full copy with room to grow."
                : "An external drive at least as big as your files holds a full copy.";
            string spare = ext != null ? " Your external drive " + ext.Letter + ": has " + Sz(ext.FreeBytes) + " free — you can use it right now." : "";
            Item bk;
            if (atRisk.Count > 0)
            {
                Drive bad = r.Drives[atRisk[0]];
                bk = new Item(failing ? Tone.Bad : Tone.Warn, "Back up your files now", bad.ShortName + (assessments[atRisk[0]].Failing ? " is failing" : " shows warning signs") + ". Copy your documents, photos and other files to another drive today. " + body + spare);
            }
            else
            {
                bk = new Item(Tone.Info, "Keep a backup of your files", "Every drive fails one day, often without warning. " + body + spare);
                bk.Glyph = Glyphs.Save;
            }
            // The backup action is always attached. It becomes the primary button only when some
            // drive is at risk.
            bk.WithAction("Find a backup drive", Glyphs.Cart, () => OpenBackupLink(r));
            if (atRisk.Count > 0) bk.ActionKind = ButtonKind.Primary;
            items.Add(bk);
            foreach (int i in atRisk)
            {
                Drive d = r.Drives[i];
                Assessment a = assessments[i];
                if (d.IsUsb)
                {
                    // Target size is the larger of the current capacity and 1.3 × used. Example: a
                    // 1000 GB drive with 900 GB used gives 1170, which rounds up to 2000, so the
                    // link asks for "hdd".
                    int size = Nice(Math.Max(CapacityGb(d), d.UsedBytes / 1e9 * 1.3), ExternalSizes);
                    items.Add(new Item(a.Tone, (a.Failing ? "Replace " : "Plan to replace ") + "your external drive", a.Reason + " Copy its files to a new drive and retire this one.").WithAction("Find an external drive", Glyphs.Cart, () => OpenExternalLink(size, size <= 1000 ? "ssd" : "hdd")));
                }
                else
                {
                    int target = Nice(Math.Max(CapacityGb(d), d.UsedBytes / 1e9 * 1.3), SsdSizes);
                    string text = a.Reason + " " + (a.Failing ? "Copy your files first, then replace it." : "It still works, but keep a fresh backup and replace it in the coming weeks.") +
                        (d.IsHdd ? " A " + Gb(target) + " SSD is also a big speed upgrade." : " A " + Gb(target) + " SSD fits everything on it.");
                    items.Add(new Item(a.Tone, (a.Failing ? "Replace " : "Plan to replace ") + d.ShortName, text).WithAction("See SSDs that fit", Glyphs.Cart, () => OpenSsdLink(d, target)));
                }
            }
            // Volumes more than 90% full, with the Windows volume first and the rest in letter
            // order.
            foreach (Volume v in r.Volumes.Where(x => x.UsedFraction > 0.9).OrderBy(x => x.IsWindows ? 0 : 1).ThenBy(x => x.Letter))
            {
                Drive d = r.Drives.FirstOrDefault(x => x.Number == v.DiskNumber);
                string pct = Math.Round(v.UsedFraction * 100).ToString("0", C) + "%";
                string head = v.Letter + ": is " + (v.UsedFraction >= 0.97 ? "full" : "almost full") + " (" + pct + ")";
                Tone tone = v.UsedFraction >= 0.95 ? Tone.Bad : Tone.Warn;
                string det = v.IsWindows ? "Windows needs free space for updates and gets slower when its drive is nearly full. Only " + Sz(v.FreeBytes) + " left." : "Only " + Sz(v.FreeBytes) + " left. Move some files to another drive, or get a bigger one.";
                Item it = new Item(tone, head, det);
                // USB drives get a bigger external drive. Internal drives not at risk get a bigger
                // SSD. At-risk drives already have a replacement item, and volumes whose drive is
                // not found get no action.
                if (d != null && d.IsUsb)
                {
                    // Example: a 500 GB drive with 460 GB used gives max(1000, 736) = 1000.
                    int size = Nice(Math.Max(CapacityGb(d) * 2, v.UsedBytes / 1e9 * 1.6), ExternalSizes);
                    it.Detail += " A " + Gb(size) + " drive gives you room to grow.";
                    it.WithAction("Find a bigger drive", Glyphs.Cart, () => OpenExternalLink(size, size <= 1000 ? "ssd" : "hdd"));
                }
                else if (d != null && !atRisk.Contains(r.Drives.IndexOf(d)))
                {
                    int size = Nice(Math.Max(CapacityGb(d) * 2, d.UsedBytes / 1e9 * 1.6), SsdSizes);
                    it.Detail += " A " + Gb(size) + " SSD gives you room to grow.";
                    it.WithAction("See bigger SSDs", Glyphs.Cart, () => OpenSsdLink(d, size));
                }
                items.Add(it);
                if (v.IsWindows)
                {
                    // The Windows volume also gets a Storage Sense item right after its
                    // full-volume item.
                    Item st = new Item(Tone.Info, "Free up space on " + v.Letter + ":", "Storage Sense deletes temporary files and old Windows update files and empties the Recycle Bin — often several GB.");
                    st.Glyph = Glyphs.Settings;
                    st.WithAction("Open Storage settings", Glyphs.Settings, OpenStorageSettings);
                    items.Add(st);
                }
            }
            Drive sys = r.Drives.FirstOrDefault(x => x.HoldsWindows);
            // Suggested only for the first drive holding Windows, when it is a hard disk that is
            // not at risk. Example: 1000 GB with 200 GB used gives max(500, 300) = 500, which
            // stays 500.
            if (sys != null && sys.IsHdd && !atRisk.Contains(r.Drives.IndexOf(sys)))
            {
                int size = Nice(Math.Max(CapacityGb(sys) / 2.0, sys.UsedBytes / 1e9 * 1.5), SsdSizes);
                Item sp = new Item(Tone.Info, "Move Windows to an SSD", "Windows runs from a hard disk. An SSD starts Windows and apps several times faster and has no moving parts to wear out.");
                sp.Glyph = Glyphs.Lightning;
                sp.WithAction("See SSDs that fit", Glyphs.Cart, () => OpenSsdLink(sys, size));
                items.Add(sp);
            }
            // Skipped in the demo. The condition is the same as the notice's elevation case.
            if (!r.Demo && !r.Elevated && r.Drives.Any(LimitedInternal))
            {
                Item el = new Item(Tone.Info, "Read more health data", "Some drives only share their SMART data with administrators. Restart the app as administrator to try again with full access.");
                el.Glyph = Glyphs.Shield;
                el.WithAction("Restart as administrator", Glyphs.Shield, RestartAsAdmin);
                items.Add(el);
            }
            Item kn = new Item(Tone.Neutral, "Learn what the numbers mean", "Our plain-language guide to SSD and hard drive health: wear, bad sectors, temperatures and when to replace a drive.");
            kn.Glyph = Glyphs.Help;
            kn.WithAction("Read the guide", Glyphs.Globe, () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "ssd-health"))));
            items.Add(kn);
            return items;
        }

        void OpenStorageSettings()
        {
            try
            {
                // Opens the Storage Sense settings page through the shell. The using block
                // disposes the returned Process at once. Win32Exception shows a message box, and
                // InvalidOperationException is ignored.
                ProcessStartInfo psi = new ProcessStartInfo("ms-settings:storagesense");
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception ex) { MessageBox.Show(this, "Could not open Storage settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (InvalidOperationException) { }
        }

        void RestartAsAdmin()
        {
            try
            {
                // Relaunches this executable through the shell with the "runas" verb, which
                // requests elevation.
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                // The original arguments are passed on so the elevated instance starts in the same
                // mode; --demo only while the demo is still shown, since the user may have switched.
                psi.Arguments = string.Join(" ", args.Where(a => demo || !string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase)).Select(Quote).ToArray());
                using (Process.Start(psi)) { }
                // This window closes only after Process.Start returns. If elevation is declined,
                // the exception is caught and the window stays open.
                Close();
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }

        static string Quote(string a)
        {
            // Null becomes an empty quoted argument. Non-empty arguments without spaces, tabs or
            // quotes pass through as they are. Anything else, including an empty string, is
            // wrapped in quotes with inner quotes escaped. Example: my drive becomes "my drive".
            if (a == null) return "\"\"";
            if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
            return "\"" + a.Replace("\"", "\\\"") + "\"";
        }
    }
}
