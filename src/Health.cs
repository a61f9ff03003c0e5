/*
 * Grades one drive's health from whatever readings it exposes: NVMe health log, ATA SMART
 * attributes and statistics, Windows reliability counters and Windows' own status. Assess fills an
 * Assessment in a fixed order. It first gathers readings (temperature, limits, power-on time,
 * writes, wear). It then collects Issues, each of which may cap the score, and finally derives
 * score, verdict and reason. Along the way NvmeFindings or AtaFindings, and at the end
 * WindowsStatusFinding, append display findings. Drives without health data leave early through
 * NoData, which judges them only from Windows' status. The helpers share nothing but the
 * Assessment passed in, so their results depend on the order Assess calls them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Microsoft.Win32;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
static class Health
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// Whole number with thousands separators, independent of the user's locale: 12345.6 becomes
    /// "12,346".
    /// </summary>
    public static string N(double v) { return v.ToString("N0", C); }

    /// <summary>
    /// Terabytes written the drive is assumed to endure per terabyte of capacity; Assess uses it to
    /// derive RatedTbw.
    /// </summary>
    public const double TbwPerTb = 300;

    // ----- assessment -----

    sealed class Issue
    {
        /// <summary>
        /// Bad forces the "Bad" verdict and Warn forces at least "Caution". Neutral issues never
        /// change the verdict, but their Cap still lowers the score.
        /// </summary>
        public Tone Severity { get; private set; }
        /// <summary>
        /// Upper bound on the score while this issue exists; null means the issue only affects tone
        /// and reason.
        /// </summary>
        public double? Cap { get; private set; }
        /// <summary>
        /// Sentence shown as the verdict reason; null for issues whose explanation is built
        /// elsewhere, such as sector counts summed into the defects text.
        /// </summary>
        public string Reason { get; private set; }
        public Issue(Tone severity, double? cap, string reason) { Severity = severity; Cap = cap; Reason = reason; }
    }

    /// <summary>
    /// Order matters: Thresholds must run before the temperature checks, and PowerOn before
    /// Written, which reads a.PowerOnHours. Findings are appended in call order, with the Windows
    /// status finding last.
    /// </summary>
    public static Assessment Assess(Drive d)
    {
        var a = new Assessment();
        var issues = new List<Issue>();
        var reallocParts = new List<string>();
        bool degrade = false;

        a.TemperatureC = Temperature(d);
        Thresholds(d, a);
        a.PowerOnHours = PowerOn(d);
        // Power cycles come from the NVMe log, else ATA statistics, else attribute 12. A missing
        // count stays null rather than becoming 0.
        a.PowerCycles = d.Nvme != null ? d.Nvme.PowerCycles
            : (d.Stats != null && d.Stats.PowerCycles != null ? d.Stats.PowerCycles.Value
            : (d.Attr(12) != null ? (double?)d.Attr(12).Raw32 : null));
        if (d.Nvme != null) a.UnsafeShutdowns = d.Nvme.UnsafeShutdowns;
        else if (d.IsSsd && d.Attr(174) != null) a.UnsafeShutdowns = d.Attr(174).Raw32;
        Written(d, a);
        a.WearUsed = WearUsed(d);
        if (d.IsSsd && d.SizeBytes > 0)
        {
            // Rated write endurance: 300 terabytes written (TBW) per
            // terabyte of capacity, rounded to tens, at least 50.
            var sizeTb = d.SizeBytes / 1e12;
            // Example: 1e12 bytes gives 1 × 300 / 10 = 30, rounded to 30, times 10 = 300 TBW. A
            // 128 GB drive gives 38.4, which rounds to 40 and is then raised to the 50 minimum.
            a.RatedTbw = Math.Max(50, Math.Round(sizeTb * TbwPerTb / 10) * 10);
        }

        // What Windows itself says about the drive.
        if (d.OperationalPredictiveFailure)
            issues.Add(new Issue(Tone.Bad, 10, "Windows reports that this drive predicts its own failure."));
        // HealthStatus 0 means healthy, 1 warning and 2 unhealthy. Negative or other values add no
        // issue here.
        if (d.HealthStatus == 2)
            issues.Add(new Issue(Tone.Bad, 20, "Windows reports this drive as unhealthy."));
        else if (d.HealthStatus == 1)
            issues.Add(new Issue(Tone.Warn, 60, "Windows reports a warning for this drive."));

        // The Windows issues above are already collected, so NoData can still base a verdict on
        // them when nothing else is readable.
        if (!d.HasHealthData)
        {
            NoData(d, a, issues);
            return a;
        }

        // The starting score is the remaining rated life, with reported wear clamped to 0–100. A
        // drive that reports no wear starts at 100; one at 20% wear starts at 80.
        double score = a.WearUsed != null ? 100 - Clamp(a.WearUsed.Value, 0, 100) : 100;

        // ----- NVMe drives -----
        if (d.Nvme != null)
        {
            var n = d.Nvme;
            // Bits are tested individually; NvmeFindings reads the same bits for its list of
            // raised alarms.
            int cw = n.CriticalWarning;
            if ((cw & 8) != 0)
                issues.Add(new Issue(Tone.Bad, 5, "The drive has switched itself to read-only mode — it can no longer save data."));
            if ((cw & 4) != 0)
                issues.Add(new Issue(Tone.Bad, 15, "The drive reports that its reliability is degraded."));
            // Spare is exhausted when the drive's own bit 1 is set or the spare is below its
            // threshold. It is nearly exhausted within 10 points above: with threshold 10, spare
            // 18 gives a Warn capped at 35. A threshold of 0 disables both checks.
            if ((cw & 1) != 0 || (n.SpareThreshold > 0 && n.AvailableSpare < n.SpareThreshold))
                issues.Add(new Issue(Tone.Bad, 15, "Its spare flash blocks are used up."));
            else if (n.SpareThreshold > 0 && n.AvailableSpare <= n.SpareThreshold + 10)
                issues.Add(new Issue(Tone.Warn, 35, "Its spare flash blocks are nearly used up (" + n.AvailableSpare + "% left)."));
            if ((cw & 16) != 0)
                issues.Add(new Issue(Tone.Warn, 50, "The drive's power-loss backup has failed."));

            // Up to 10 errors caps the score at 70; more caps it at 45.
            if (n.MediaErrors > 0)
                issues.Add(new Issue(n.MediaErrors <= 10 ? Tone.Warn : Tone.Warn, n.MediaErrors <= 10 ? 70 : 45,
                    Fmt.Plural((long)n.MediaErrors, "data error", "data errors") + " the drive could not correct."));

            // Only runs when health data exists, so NVMe findings never appear alongside the
            // NoData finding.
            NvmeFindings(d, a);
        }

        // ----- ATA drives -----
        else
        {
            if (d.PredictFailure == true)
                issues.Add(new Issue(Tone.Bad, 10, "The drive's own SMART check predicts it will fail."));

            // The drive's own "has failed" notes.
            if (d.Attributes != null)
            {
                foreach (var sa in d.Attributes)
                {
                    // An attribute counts as failed only when it has a non-zero threshold and its
                    // normalized current value has fallen to or below it. For example, current 36
                    // with threshold 36 trips, and current 37 does not.
                    if (sa.Threshold == null || sa.Threshold == 0 || sa.Current > sa.Threshold) continue;
                    // Pre-failure attributes are treated as failing drives; the rest only as
                    // warnings.
                    if (sa.PreFail)
                        issues.Add(new Issue(Tone.Bad, 10, "SMART value \"" + SmartNames.Name(sa.Id) + "\" has crossed the failure limit."));
                    else
                        issues.Add(new Issue(Tone.Warn, 55, "SMART value \"" + SmartNames.Name(sa.Id) + "\" has crossed its limit."));
                }
            }

            // Each counter prefers the SMART attribute and falls back to ATA device statistics
            // when the attribute is absent. AtaFindings receives these same values, so both stay
            // consistent.
            long? realloc = Raw(d, 5);   // Reallocated sectors count
            if (realloc == null && d.Stats != null) realloc = d.Stats.ReallocatedSectors;
            long? pending = Raw(d, 197); // Current pending sectors
            if (pending == null && d.Stats != null) pending = d.Stats.PendingSectors;
            long? offline = Raw(d, 198); // Offline uncorrectable
            long? reported = Raw(d, 187);// Reported uncorrect
            if (reported == null && d.Stats != null) reported = d.Stats.ReportedUncorrectable;

            // Lifted comparison: a null count is not greater than 0, so missing counters add
            // nothing.
            if (realloc > 0)
            {
                // The cap eases down with the count. 3 sectors gives 70 - 3 = 67, 11 to 100 gives
                // 55, and above 100 gives 30 with Bad tone.
                bool lots = realloc > 100;
                issues.Add(new Issue(lots ? Tone.Bad : Tone.Warn,
                    realloc <= 10 ? 70 - realloc : (realloc <= 100 ? 55 : 30), null));
                // Issues in this block have no Reason. Their counts go into reallocParts and end
                // up as the defects sentence instead.
                reallocParts.Add(N(realloc.Value) + " reallocated");
                // degrade is set only by the Bad-sized counts (over 100 reallocated, over 50
                // pending or unreadable). It selects the "surface is failing" wording.
                degrade |= lots;
            }
            if (pending > 0)
            {
                bool many = pending > 50;
                issues.Add(new Issue(many ? Tone.Bad : Tone.Warn,
                    pending <= 5 ? 62 - 2 * pending.Value : (pending <= 50 ? 45 : 25), null));
                reallocParts.Add(N(pending.Value) + " pending");
                degrade |= many;
            }
            if (offline > 0)
            {
                bool many = offline > 50;
                issues.Add(new Issue(many ? Tone.Bad : Tone.Warn,
                    offline <= 5 ? 60 : (offline <= 50 ? 45 : 25), null));
                reallocParts.Add(N(offline.Value) + " unreadable");
                degrade |= many;
            }
            if (reported > 0)
                issues.Add(new Issue(Tone.Warn, reported <= 10 ? 70 : 50,
                    Fmt.Plural(reported.Value, "read error", "read errors") + " the drive could not correct."));

            // Only hard disks are checked for spin retries; on other drives this stays null and
            // adds nothing.
            long? spinRetry = d.IsHdd ? Raw(d, 10) : null; // Spin retry count
            if (spinRetry > 0) issues.Add(new Issue(Tone.Warn, 60, "The motor needed retries to spin up."));
            long? endToEnd = Raw(d, 184);  // End-to-end error
            if (endToEnd > 0) issues.Add(new Issue(Tone.Warn, 60, "The drive found errors in its internal data path."));

            if (d.IsSsd)
            {
                // Missing attributes count as 0, so any one of the four with a positive raw value
                // triggers the warning.
                long programEraseFails = (Raw(d, 171) ?? 0) + (Raw(d, 172) ?? 0) + (Raw(d, 181) ?? 0) + (Raw(d, 182) ?? 0);
                if (programEraseFails > 0)
                    issues.Add(new Issue(Tone.Warn, 70, "Some flash blocks failed to program or erase."));
            }

            AtaFindings(d, a, realloc, pending, offline, reported);
        }

        // ----- logs (both kinds) -----
        if (d.Reliability != null)
        {
            // Missing read or write counters count as 0; only their sum matters.
            long r = d.Reliability.ReadErrorsUncorrected ?? 0, w = d.Reliability.WriteErrorsUncorrected ?? 0;
            if (r + w > 0)
                issues.Add(new Issue(Tone.Warn, 70, Fmt.Plural(r + w, "uncorrected read/write error", "uncorrected read/write errors") + " (Windows reliability counters)."));
        }
        if (a.TemperatureC != null)
        {
            // Caps nothing; its only effect is to push the verdict to at least Caution and supply
            // a reason.
            if (a.TemperatureC.Value >= a.TempCritC)
                issues.Add(new Issue(Tone.Warn, null, "It is overheating (" + Fmt.Celsius(a.TemperatureC.Value) +")."));
        }
        // Neutral with cap 85: an old hard disk cannot score above 85 but is not itself a warning.
        // The same 50,000-hour limit picks the "old disk" reason below.
        if (d.IsHdd && (a.PowerOnHours ?? 0) >= 50000)
            issues.Add(new Issue(Tone.Neutral, 85, null));

        // ----- verdict -----
        var capped = issues.Where(i => i.Severity != Tone.Neutral && i.Cap != null).ToList();
        // Min over nullable values skips nulls and yields null when no issue has a cap. Unlike
        // capped, this includes Neutral issues.
        double? lowest = issues.Where(i => i.Cap != null).Select(i => i.Cap).Min();
        if (lowest != null) score = Math.Min(score, lowest.Value);
        // Each capped non-neutral issue beyond the first costs 5 more points. Example: wear 20
        // starts at 80, caps 67 and 56 give 56, and two capped issues give 56 - 5 = 51.
        if (capped.Count > 1) score -= 5 * (capped.Count - 1);
        score = Clamp(Math.Round(score), 0, 100);

        bool bad = issues.Any(i => i.Severity == Tone.Bad);
        bool warn = issues.Any(i => i.Severity == Tone.Warn);
        // A Bad issue or a score under 40 gives "Bad", and the score is lowered to 39 so a Bad
        // verdict never shows a Caution-range number.
        if (bad || score < 40)
        {
            a.Verdict = "Bad"; a.Tone = Tone.Bad; score = Math.Min(score, 39);
        }
        else if (warn || score < 70)
        {
            a.Verdict = "Caution"; a.Tone = Tone.Warn;
        }
        else
        {
            // Good tone needs no Bad or Warn issue and a score of at least 70; 90 and above is
            // worded "Excellent".
            a.Verdict = score >= 90 ? "Excellent" : "Good"; a.Tone = Tone.Good;
        }
        // The shown score never drops below 5, even when clamping produced 0.
        a.Score = Math.Max(5, score);

        // Reason for the verdict.
        var badIssue = issues.FirstOrDefault(i => i.Severity == Tone.Bad && i.Reason != null);
        var warnIssue = issues.FirstOrDefault(i => i.Severity == Tone.Warn && i.Reason != null);
        var defects = reallocParts.Count == 0 ? null
            : JoinAnd(reallocParts) + " sectors — " + (degrade ? "the disk surface is failing."
                  : (d.IsSsd ? "flash blocks are wearing out." : "the disk surface is starting to wear."));
        // Reason priority: first Bad issue with text, then the defects sentence, then first Warn
        // issue with text, then wear-based wording. Only if wear is unknown is the answer based on
        // disk age or a plain "no errors".
        if (badIssue != null) a.Reason = badIssue.Reason;
        else if (degrade) a.Reason = defects;
        else if (defects != null) a.Reason = Cap(defects);
        else if (warnIssue != null) a.Reason = warnIssue.Reason;
        else if (a.WearUsed != null && a.Score < 40)
            a.Reason = "Its rated write endurance is used up — plan to replace it.";
        else if (a.WearUsed != null && a.Score < 70)
            a.Reason = a.WearUsed.Value + "% of its rated life used — keep backups and plan a replacement.";
        else if (a.WearUsed != null)
            a.Reason = (a.WearUsed.Value > 0 ? a.WearUsed.Value + "% of its rated life used, no errors." : "No wear yet and no errors.");
        else
        {
            if (d.IsHdd && (a.PowerOnHours ?? 0) >= 50000)
                a.Reason = "No bad sectors, but it's an old disk (" + Fmt.Age(a.PowerOnHours.Value) + " of use).";
            else a.Reason = d.IsHdd ? "No bad sectors or read errors." : "No errors reported.";
        }
        // The "running hot" suffix is added only when nothing more serious supplied the reason. It
        // uses the warning limit, below the critical limit that creates an issue. TrimEnd drops
        // the final period before joining.
        if (badIssue == null && warnIssue == null && defects == null
            && a.TemperatureC != null && a.TemperatureC.Value >= a.TempWarnC)
            a.Reason = a.Reason.TrimEnd('.') + ", but it's running hot (" + Fmt.Celsius(a.TemperatureC.Value) + ").";

        // Appended after the NVMe or ATA findings, so the Windows status always comes last.
        WindowsStatusFinding(d, a);
        return a;
    }

    static string JoinAnd(List<string> parts)
    {
        // Requires a non-empty list. ["3 reallocated", "2 pending", "1 unreadable"] gives "3
        // reallocated, 2 pending and 1 unreadable".
        return parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
    }
    static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

    // ----- readings -----

    public static bool PlausibleTemp(long? c) { return c != null && c >= 1 && c <= 100; }

    /// <summary>
    /// Returns the first plausible reading (1–100 °C) in priority order: dedicated temperature
    /// data, then NVMe log, then ATA statistics, then attributes 194 and 190, then reliability
    /// counters. Implausible values fall through to the next source.
    /// </summary>
    static int? Temperature(Drive d)
    {
        if (d.Temperature != null && PlausibleTemp(d.Temperature.CurrentC))
            return d.Temperature.CurrentC;
        if (d.Nvme != null && PlausibleTemp(d.Nvme.TemperatureC))
            return d.Nvme.TemperatureC;
        if (d.Stats != null && PlausibleTemp(d.Stats.TemperatureC))
            return d.Stats.TemperatureC;
        foreach (int id in new[] { 194, 190 })
        {
            var sa = d.Attr(id);
            if (sa == null) continue;
            // Only the low byte of the raw value is the temperature; a raw value of 0x1E0023 reads
            // as 35.
            int t = (int)(sa.Raw & 0xFF);
            if (PlausibleTemp(t)) return t;
        }
        if (d.Reliability != null && PlausibleTemp(d.Reliability.Temperature))
            return (int)d.Reliability.Temperature.Value;
        return null;
    }

    static void Thresholds(Drive d, Assessment a)
    {
        // Defaults by drive kind: NVMe 70/80, other SSDs 60/70, everything else 50/58 °C.
        int warn = d.IsNvme ? 70 : (d.IsSsd ? 60 : 50);
        int crit = d.IsNvme ? 80 : (d.IsSsd ? 70 : 58);
        // A drive-reported warning limit counts only within 40–120 and a critical limit only
        // within 45–125. Either one being valid takes this branch, and the other keeps its
        // default.
        if (d.Temperature != null && (((d.Temperature.WarningC ?? 0) >= 40 && (d.Temperature.WarningC ?? 0) <= 120)
            || ((d.Temperature.CriticalC ?? 0) >= 45 && (d.Temperature.CriticalC ?? 0) <= 125)))
        {
            if ((d.Temperature.WarningC ?? 0) >= 40 && (d.Temperature.WarningC ?? 0) <= 120)
                warn = d.Temperature.WarningC.Value;
            if ((d.Temperature.CriticalC ?? 0) >= 45 && (d.Temperature.CriticalC ?? 0) <= 125)
                crit = d.Temperature.CriticalC.Value;
            a.TempLimitsFromDrive = true;
        }
        else if (d.Stats != null && (d.Stats.SpecMaxTemperatureC ?? 0) >= 45 && (d.Stats.SpecMaxTemperatureC ?? 0) < 100)
        {
            // Only a maximum is known here, so the warning limit is set 5 degrees below it.
            crit = d.Stats.SpecMaxTemperatureC.Value; warn = crit - 5; a.TempLimitsFromDrive = true;
        }
        // Keeps critical above warning. An NVMe drive reporting only a warning limit of 85 would
        // otherwise keep the default critical of 80, so it becomes 90.
        if (crit <= warn) crit = warn + 5;
        a.TempWarnC = warn; a.TempCritC = crit;
    }

    static double? PowerOn(Drive d)
    {
        // The NVMe value is returned even when it is null; later sources are consulted only for
        // non-NVMe drives.
        if (d.Nvme != null) return d.Nvme.PowerOnHours;
        if (d.Stats != null && d.Stats.PowerOnHours != null) return d.Stats.PowerOnHours.Value;
        var sa = d.Attr(9);
        if (sa != null) return sa.Raw32;
        if (d.Reliability != null && d.Reliability.PowerOnHours != null) return d.Reliability.PowerOnHours.Value;
        return null;
    }

    // Total data written so far. Drives count it in different units:
    // 512-byte sectors, 32 MiB blocks (Intel) or gigabytes.
    static void Written(Drive d, Assessment a)
    {
        if (d.Nvme != null) { a.BytesWritten = d.Nvme.BytesWritten; return; }
        if (d.Stats != null && (d.Stats.SectorsWritten ?? 0) > 0) { a.BytesWritten = d.Stats.SectorsWritten.Value * 512; return; }
        var sa = d.Attr(241) ?? d.Attr(246);
        if (sa == null || sa.Raw <= 0) return;

        // The fallback reads attribute 241, else 246. All values computed from here on are marked
        // approximate.
        double raw = sa.Raw;
        string model = (d.Model ?? "").ToUpperInvariant();
        double bytes;
        // Intel drives count attribute 241 in 32 MiB blocks.
        if (model.StartsWith("INTEL") && sa.Id == 241) bytes = raw * 32 * (1024.0 * 1024);
        else
        {
            bytes = raw * 512.0;
            double ph = Math.Max(1, a.PowerOnHours ?? 0);
            // The raw value is reread as gibibytes when the 512-byte reading implies under 5 MB
            // per power-on hour and the gibibyte reading stays under 200 GB per hour. Example: raw
            // 10,000 over 5,000 hours is 1,024 bytes/hour as sectors, but about 2.1 GB/hour as
            // GiB, so about 10.7 TB is used.
            if (sa.Id == 241 && (a.PowerOnHours ?? 0) > 100 && bytes / ph < 5e6 && raw * 1.073741824e9 / ph < 2e11)
                bytes = raw * 1.073741824e9;
        }
        a.BytesWritten = bytes; a.BytesWrittenApprox = true;
    }

    // How much of the drive's rated life is used up, as the drive reports it.
    static int? WearUsed(Drive d)
    {
        // For NVMe the drive's percentage-used field is taken as is, including null.
        if (d.Nvme != null) return d.Nvme.PercentageUsed;
        if (!d.IsSsd) return null;
        if (d.Stats != null && d.Stats.PercentageUsed != null) return d.Stats.PercentageUsed;

        // Vendors report remaining life in different attributes;
        // the lowest one counts.
        int remaining = int.MaxValue;
        // Each attribute's normalized current value is read as percent of life remaining, and
        // values outside 1–100 are ignored. With 177 at 92 and 233 at 88, wear is 100 - 88 = 12.
        foreach (int id in new[] { 177, 231, 233, 202, 169 })
        {
            var sa = d.Attr(id);
            if (sa != null && sa.Current >= 1 && sa.Current <= 100) remaining = Math.Min(remaining, sa.Current);
        }
        if (remaining != int.MaxValue) return 100 - remaining;
        // Reliability wear above 100 is rejected rather than clamped.
        if (d.Reliability != null && d.Reliability.Wear != null && d.Reliability.Wear.Value <= 100)
            return (int)d.Reliability.Wear.Value;
        return null;
    }

    /// <summary>
    /// Returns null when the attribute is absent, which callers treat as "no reading" rather than
    /// 0.
    /// </summary>
    static long? Raw(Drive d, int id)
    {
        var sa = d.Attr(id);
        if (sa == null) return null;

        switch (id)
        {
            // Sector counters: only the low 24 bits count.
            case 5: case 197: case 198:
                // Example: a Raw32 of 0x01000003 yields 3.
                return sa.Raw32 & 0xFFFFFF;
            default:
                return sa.Raw32;
        }
    }

    static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }

    // ----- reporting -----

    static void TemperatureFinding(Assessment a)
    {
        if (a.TemperatureC == null) return;
        int t = a.TemperatureC.Value;
        Finding f;
        // Checked from most to least severe, so a temperature at or above critical never gets the
        // "running hot" wording.
        if (t >= a.TempCritC)
            f = new Finding(Tone.Bad, "Temperature: too hot", Fmt.Celsius(t),
                "At " + Fmt.Celsius(a.TempCritC) + " the drive slows down or shuts off to protect itself. " +
                "Improve airflow, clean dust from fans and vents; a heatsink helps M.2 SSDs.");
        else if (t >= a.TempWarnC)
            f = new Finding(Tone.Warn, "Temperature: running hot", Fmt.Celsius(t),
                (a.TempLimitsFromDrive ? "Above the drive's own warning limit of " : "Above the usual limit for this kind of drive, ") +
                Fmt.Celsius(a.TempWarnC) + ". Heat shortens drive life — check airflow and fans.");
        else if (a.TempLimitsFromDrive)
            f = new Finding(Tone.Good, "Temperature", Fmt.Celsius(t),
                "Normal. This drive reports a warning limit of " + Fmt.Celsius(a.TempWarnC) + " and a critical limit of " + Fmt.Celsius(a.TempCritC) + ".");
        else
            f = new Finding(Tone.Good, "Temperature", Fmt.Celsius(t),
                "Normal. The drive doesn't report its own limits; drives like this one usually run below " + Fmt.Celsius(a.TempWarnC) + ".");
        a.Findings.Add(f);
    }

    static void WearFinding(Assessment a)
    {
        if (a.WearUsed == null) return;
        int w = a.WearUsed.Value;
        // Bad at 100% or more, Warn from 80%, otherwise Good.
        Tone wt = w >= 100 ? Tone.Bad : (w >= 80 ? Tone.Warn : Tone.Good);
        a.Findings.Add(new Finding(wt, "Wear", w + "% used",
            "The drive's own estimate of how much of its rated write endurance is used up. Most SSDs keep working past 100%, but plan a replacement when it gets there."));
    }

    static void NvmeFindings(Drive d, Assessment a)
    {
        var n = d.Nvme;
        WearFinding(a);
        // Same spare-block rules as the issues in Assess, so the finding's tone matches the
        // verdict's reasoning.
        Tone spareT = n.SpareThreshold > 0 && n.AvailableSpare < n.SpareThreshold ? Tone.Bad
            : (n.SpareThreshold > 0 && n.AvailableSpare <= n.SpareThreshold + 10 ? Tone.Warn : Tone.Good);
        a.Findings.Add(new Finding(spareT, "Spare blocks", n.AvailableSpare + "%",
            "Reserve flash cells that replace worn-out ones" + (n.SpareThreshold > 0 ? ". The drive raises an alarm below " + n.SpareThreshold + "%." : ".")));

        var problems = new List<string>();
        if ((n.CriticalWarning & 1) != 0) problems.Add("spare blocks low");
        if ((n.CriticalWarning & 2) != 0) problems.Add("temperature");
        if ((n.CriticalWarning & 4) != 0) problems.Add("reliability degraded");
        if ((n.CriticalWarning & 8) != 0) problems.Add("read-only mode");
        if ((n.CriticalWarning & 16) != 0) problems.Add("backup power failed");
        // Mask 13 covers bits 1, 4 and 8 (spare, reliability, read-only), which make the finding
        // Bad. Only the temperature bit or the backup-power bit gives Warn.
        Tone cwT = problems.Count == 0 ? Tone.Good : ((n.CriticalWarning & 13) != 0 ? Tone.Bad : Tone.Warn);
        a.Findings.Add(new Finding(cwT, "Critical warnings", problems.Count == 0 ? "None" : problems.Count.ToString(C),
            problems.Count == 0 ? "Alarms the drive raises itself for overheating, used-up spare blocks, read-only mode or internal failures. None are active."
            : "The drive has raised: " + string.Join(", ", problems.ToArray()) + "."));

        a.Findings.Add(new Finding(n.MediaErrors > 0 ? Tone.Warn : Tone.Good, "Data errors", N(n.MediaErrors),
            n.MediaErrors > 0 ? "Data the drive could not read back correctly. Some files may be damaged — back up and keep an eye on this number."
            : "Data the drive could not read back correctly (media and data integrity errors). Should stay at 0."));

        TemperatureFinding(a);

        // Warning and critical minutes are added together for the headline duration; critical time
        // alone turns the finding to Warn.
        if (n.WarningTempMinutes > 0 || n.CriticalTempMinutes > 0)
        {
            double hot = n.WarningTempMinutes + n.CriticalTempMinutes;
            a.Findings.Add(new Finding(
                n.CriticalTempMinutes > 0 ? Tone.Warn : Tone.Neutral, "Time spent too hot",
                Fmt.Duration(TimeSpan.FromMinutes(hot)),
                "Total time the drive has run above its warning temperature" +
                (n.CriticalTempMinutes > 0 ? ", including " + Fmt.Duration(TimeSpan.FromMinutes(n.CriticalTempMinutes)) + " above the critical level."
                : ". Occasional short spells under heavy load are normal.")) { Glyph = Glyphs.Temperature });
        }

        a.Findings.Add(new Finding(Tone.Neutral, "Unsafe shutdowns", N(n.UnsafeShutdowns),
            "Times the power was cut without a proper shutdown (power failures, holding the power button). Not harmful by itself, but unsaved work can be lost.") { Glyph = Glyphs.Plug });

        // Only shown when non-zero, and always Neutral.
        if (n.ErrorLogEntries > 0)
            a.Findings.Add(new Finding(Tone.Neutral, "Error log entries", N(n.ErrorLogEntries),
                "Commands the drive rejected and logged. Usually harmless — often Windows asking for a feature the drive doesn't have. These are not data errors.") { Glyph = Glyphs.Info });
    }

    /// <summary>
    /// The counters arrive already resolved by Assess, Stats fallbacks included. Only the
    /// connection-error and spin-retry counts are read here.
    /// </summary>
    static void AtaFindings(Drive d, Assessment a, long? realloc, long? pending, long? offline, long? reported)
    {
        if (d.PredictFailure != null)
            a.Findings.Add(new Finding(d.PredictFailure.Value ? Tone.Bad : Tone.Good, "Drive self-check (SMART)",
                d.PredictFailure.Value ? "Failing" : "OK",
                d.PredictFailure.Value ? "The drive compared its own SMART values with the maker's limits and expects to fail. Back up now."
                : "The drive compares its SMART values with the maker's limits. \"OK\" isn't a guarantee — the counts below warn earlier."));

        if (realloc != null)
        {
            // Same thresholds as the issues in Assess: over 100 is Bad, any other positive count
            // is Warn.
            Tone t = realloc > 100 ? Tone.Bad : (realloc > 0 ? Tone.Warn : Tone.Good);
            a.Findings.Add(new Finding(t, "Reallocated sectors", N(realloc.Value),
                d.IsSsd ? "Worn-out flash blocks the drive has replaced with spare ones. A few happen on older SSDs; a growing number means wear."
                : "Damaged spots the drive has replaced with spare ones. A few can happen; a growing number means the disk surface is failing."));
        }
        if (pending != null)
        {
            Tone t = pending > 50 ? Tone.Bad : (pending > 0 ? Tone.Warn : Tone.Good);
            a.Findings.Add(new Finding(t, "Pending sectors", N(pending.Value),
                pending > 0 ? "Spots the drive couldn't read and is waiting to replace. Data stored there may already be lost — back up now." : "Spots the drive couldn't read and is waiting to replace. Should be 0."));
        }
        if (offline != null)
        {
            Tone t = offline > 50 ? Tone.Bad : (offline > 0 ? Tone.Warn : Tone.Good);
            a.Findings.Add(new Finding(t, "Uncorrectable sectors", N(offline.Value),
                "Sectors that failed during the drive's own background surface scan. Should be 0."));
        }
        if (reported != null)
            a.Findings.Add(new Finding(reported > 0 ? Tone.Warn : Tone.Good, "Read errors not corrected", N(reported.Value),
                "Reads the drive couldn't fix with its error correction. Should be 0."));

        WearFinding(a);
        TemperatureFinding(a);

        long? crc = Raw(d, 199); // UDMA_CRC_Error_Count
        if (crc != null)
            a.Findings.Add(new Finding(crc > 0 ? Tone.Warn : Tone.Good, "Connection errors", N(crc.Value),
                crc > 0 ? "Errors on the cable between the drive and the PC — usually a loose or damaged SATA cable (or a USB adapter), not the drive itself. Reseat or replace the cable."
                        : "Errors on the cable between the drive and the PC. 0 is perfect."));

        long? spinRetry = d.IsHdd ? Raw(d, 10) : null;
        if (spinRetry > 0)
            a.Findings.Add(new Finding(Tone.Warn, "Spin-up retries", N(spinRetry.Value),
                "The motor needed several tries to get the platters spinning — an early sign of mechanical wear."));

        if (d.IsHdd && a.PowerOnHours != null)
        {
            double ph = a.PowerOnHours.Value;
            // Tone turns Warn only at 50,000 hours, but the "getting on" text starts at 26,000. A
            // 30,000-hour disk therefore stays Neutral with the cautionary text.
            a.Findings.Add(new Finding(ph >= 50000 ? Tone.Warn : Tone.Neutral, "Running time", Fmt.Age(ph),
                "Hard disks often last 3–5 years of running time. " + (ph >= 26000 ? "This one is getting on — keep a backup handy." : "This one still has plenty of life in it.")) { Glyph = Glyphs.Clock });
        }
    }

    static void NoData(Drive d, Assessment a, List<Issue> issues)
    {
        // The first Bad Windows issue wins over any Warn issue. With neither, the verdict is
        // "Unknown" and the Score stays null.
        Issue worst = issues.FirstOrDefault(i => i.Severity == Tone.Bad) ?? issues.FirstOrDefault(i => i.Severity == Tone.Warn);
        a.Score = null;
        if (worst != null)
        {
            a.Verdict = worst.Severity == Tone.Bad ? "Bad" : "Caution";
            a.Tone = worst.Severity;
            a.Reason = worst.Reason;
        }
        else { a.Verdict = "Unknown"; a.Tone = Tone.Neutral; }

        string unavail;
        // Checked in this order, so a drive that is both USB and RAID gets the USB text. The ??
        // keeps a Windows issue's reason when one exists.
        if (d.IsUsb)
        {
            a.Reason = a.Reason ?? "Health data isn't available through this USB adapter.";
            unavail = "This USB adapter or enclosure doesn't pass the drive's SMART data to Windows. To check the drive, connect it inside a PC or through an adapter that supports SMART pass-through.";
        }
        else if (d.IsVirtual)
        {
            a.Reason = a.Reason ?? "Virtual disks don't have health data.";
            unavail = "This is a virtual or pooled disk. Its health depends on the real drives underneath, which this app can't see from here.";
        }
        else if (d.IsCard)
        {
            a.Reason = a.Reason ?? "Memory cards don't report health data.";
            unavail = "SD and other memory cards have no SMART data. If a card gives read errors, copy your files off and replace it.";
        }
        else if (d.IsRaid)
        {
            a.Reason = a.Reason ?? "The RAID controller hides health data.";
            unavail = "This drive sits behind a RAID or Intel RST controller, which doesn't pass health data to Windows. The controller maker's own tool can show it.";
        }
        else
        {
            a.Reason = a.Reason ?? "This drive didn't share health data with Windows.";
            unavail = "The drive or its driver didn't answer the NVMe or SMART health queries. Restarting the app as administrator unlocks more ways to read it.";
        }

        a.Findings.Add(new Finding(Tone.Neutral, "Health data not available", null, unavail) { Glyph = Glyphs.Info });
        WindowsStatusFinding(d, a);
    }

    // Windows' own storage check, as a finding — but not when every other
    // reading agrees there's nothing to say.
    static void WindowsStatusFinding(Drive d, Assessment a)
    {
        // Negative status means Windows gave no status, so no finding is added.
        if (d.HealthStatus < 0) return;
        // A healthy status next to real health data adds nothing new and is left out; with no
        // health data it is still shown.
        if (d.HasHealthData && d.HealthStatus == 0 && !d.OperationalPredictiveFailure) return;
        string text;
        Tone tone;
        switch (d.HealthStatus)
        {
            case 0: text = "Healthy"; tone = Tone.Good; break;
            case 1: text = "Warning"; tone = Tone.Warn; break;
            case 2: text = "Unhealthy"; tone = Tone.Bad; break;
            default: return;
        }
        // Predicted failure overrides whatever the status code said.
        if (d.OperationalPredictiveFailure) { text = "Predicts failure"; tone = Tone.Bad; }
        a.Findings.Add(new Finding(tone, "Windows status", text,
            tone == Tone.Good ? "Windows' own storage check agrees: no problems reported." : "Windows' own storage check reports a problem with this drive."));
    }

    /// <summary>
    /// Same code-to-text mapping as WindowsStatusFinding; codes outside 0–2 give null.
    /// </summary>
    public static string WindowsStatusText(int status)
    {
        switch (status) { case 0: return "Healthy"; case 1: return "Warning"; case 2: return "Unhealthy"; default: return null; }
    }

    public static string SourceText(Drive d)
    {
        switch (d.Source)
        {
            case HealthSource.Nvme:
                return "NVMe health log";
            case HealthSource.Ata:
                // ATA drives report attributes when there are any, with thresholds noted when they
                // were read; otherwise only device statistics were available.
                if (d.Attributes != null && d.Attributes.Count > 0)
                    return d.ThresholdsRead ? "SMART attributes + thresholds" : "SMART attributes";
                return "ATA device statistics";
            case HealthSource.WindowsOnly:
                return "Windows status only";
            default:
                return "Not available";
        }
    }
}
}
