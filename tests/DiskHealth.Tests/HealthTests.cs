/*
 * Checks how Health.Assess turns drive readings into an Assessment: its verdict, tone, score,
 * reason, findings and temperature limits. Small helpers build an NVMe drive, a hard disk with
 * chosen SMART attributes, or one attribute. Each test changes one reading and asserts the
 * resulting verdict, score or exact reason text.
 */
using System.Collections.Generic;
using LanmeLio.DiskHealth;
using LanmeLio.Kit;
using Xunit;

namespace DiskHealth.Tests
{
    /// <summary>The rules Health.Assess turns readings into a verdict, a score and a reason with.</summary>
    public class HealthTests
    {
        /// <summary>
        /// A drive whose Windows status is 0 and whose spare threshold is always 10; each case
        /// varies only the warning value, spare and wear.
        /// </summary>
        static Drive Nvme(int warning, int spare, int used)
        {
            return new Drive { BusType = 0x11, HealthStatus = 0, SizeBytes = 512000000000L,
                Nvme = new NvmeHealth { CriticalWarning = warning, AvailableSpare = spare, SpareThreshold = 10, PercentageUsed = used } };
        }

        static Drive Hdd(params SmartAttribute[] attributes)
        {
            // A hard disk with Windows status 0; only the attributes passed in differ between
            // cases.
            return new Drive { BusType = 0x0B, MediaType = 3, Rpm = 7200, HealthStatus = 0, Attributes = new List<SmartAttribute>(attributes) };
        }

        static SmartAttribute A(int id, long raw, int flags = 0x32, int current = 100, int? threshold = null)
        {
            // Worst copies current, and by default no threshold is set, so only the raw value can
            // affect the result.
            return new SmartAttribute { Id = id, Flags = flags, Current = current, Worst = current, Threshold = threshold, Raw = raw };
        }

        [Fact]
        public void NvmeWarningBitsAndSpareDecideTheVerdict()
        {
            // Warning value 8 with full spare and little wear must still give Bad, a score of at
            // most 5 and the read-only reason.
            Assessment readOnly = Health.Assess(Nvme(8, 100, 5));
            Assert.Equal("Bad", readOnly.Verdict);
            Assert.True(readOnly.Score <= 5);
            Assert.StartsWith("The drive has switched itself to read-only mode", readOnly.Reason);

            // Spare 9 is below the threshold of 10 that Nvme sets, which counts as used up.
            Assessment usedUp = Health.Assess(Nvme(0, 9, 5));
            Assert.Equal(Tone.Bad, usedUp.Tone);
            Assert.Equal("Its spare flash blocks are used up.", usedUp.Reason);

            // Spare 15 is above the threshold but counts as nearly used up.
            Assessment low = Health.Assess(Nvme(0, 15, 5));
            // A nearly used-up spare caps the score at 35, which is in the Bad band.
            Assert.Equal(35, low.Score);
            Assert.Equal("Its spare flash blocks are nearly used up (15% left).", low.Reason);

            // Temperature alone (bit 2) adds no issue; the finding still names it.
            Assessment hot = Health.Assess(Nvme(2, 100, 5));
            Assert.Equal("Excellent", hot.Verdict);
            Assert.Contains(hot.Findings, f => f.Title == "Critical warnings" && f.Tone == Tone.Warn);
        }

        [Fact]
        public void AtaSectorCountsCapTheScoreAndEachExtraIssueCostsFive()
        {
            Assessment a = Health.Assess(Hdd(A(5, 8), A(197, 2)));
            // Caps 62 and 58, so 58 less 5 for the second issue.
            Assert.Equal(53, a.Score);
            Assert.Equal("Caution", a.Verdict);
            Assert.Equal("8 reallocated and 2 pending sectors — the disk surface is starting to wear.", a.Reason);

            // Only the low 24 bits of a sector count are read: 0x0100000A is 10.
            Assert.Equal(60, Health.Assess(Hdd(A(5, 0x0100000AL))).Score);

            // 60 unreadable sectors make it Bad, yet the reason names the reallocated count first.
            Assessment failing = Health.Assess(Hdd(A(198, 60), A(5, 3)));
            Assert.Equal("Bad", failing.Verdict);
            Assert.Equal("3 reallocated and 60 unreadable sectors — the disk surface is failing.", failing.Reason);
        }

        [Fact]
        public void CrossedThresholdsAndTheDrivesOwnCheckFailTheDrive()
        {
            // Current 5 is below threshold 6, and with flags 0x0F the crossing gives Bad.
            Assessment preFail = Health.Assess(Hdd(A(1, 0, 0x0F, 5, 6)));
            Assert.Equal("Bad", preFail.Verdict);
            Assert.Equal("SMART value \"Read error rate\" has crossed the failure limit.", preFail.Reason);

            // The same crossing with flags 0x0E gives only Caution, so the flags alone move it
            // between the two.
            Assessment advisory = Health.Assess(Hdd(A(1, 0, 0x0E, 5, 6)));
            Assert.Equal("Caution", advisory.Verdict);

            // A threshold of 0 is no limit at all.
            Assert.Equal("Excellent", Health.Assess(Hdd(A(1, 0, 0x0F, 0, 0))).Verdict);

            // A Bad issue's text wins over the sector defects.
            Drive d = Hdd(A(5, 8));
            // The drive's own failure prediction is Bad, and its reason replaces the sector reason
            // a lone A(5, 8) would give.
            d.PredictFailure = true;
            Assert.Equal("The drive's own SMART check predicts it will fail.", Health.Assess(d).Reason);
        }

        [Fact]
        public void WithoutHealthDataWindowsStatusDecides()
        {
            // The drive has no NVMe data, attributes or statistics, so there is no score and
            // Windows status 2 alone decides.
            Assessment unhealthy = Health.Assess(new Drive { BusType = 7, HealthStatus = 2 });
            Assert.Equal("Bad", unhealthy.Verdict);
            Assert.Null(unhealthy.Score);
            Assert.Equal("Windows reports this drive as unhealthy.", unhealthy.Reason);

            // With status 0 and no data on bus type 7, the verdict is Unknown, while the findings
            // still show the Windows status.
            Assessment usb = Health.Assess(new Drive { BusType = 7, HealthStatus = 0 });
            Assert.Equal("Unknown", usb.Verdict);
            Assert.Equal("Health data isn't available through this USB adapter.", usb.Reason);
            Assert.Contains(usb.Findings, f => f.Title == "Windows status" && f.Value == "Healthy");

            // Status 1 gives Caution.
            Assessment raid = Health.Assess(new Drive { BusType = 8, HealthStatus = 1 });
            Assert.Equal("Caution", raid.Verdict);
        }

        [Fact]
        public void TemperatureLimitsComeFromTheDriveWhenPlausible()
        {
            // A wear of 23% and no errors give the plain reason; only the temperature limits
            // change below.
            Drive d = Nvme(0, 100, 23);
            d.Temperature = new TemperatureInfo { CurrentC = 75, WarningC = 85 };
            Assessment a = Health.Assess(d);
            Assert.True(a.TempLimitsFromDrive);
            // Critical stays above warning: the NVMe default of 80 moves to 90.
            Assert.Equal(85, a.TempWarnC);
            Assert.Equal(90, a.TempCritC);
            Assert.Equal("23% of its rated life used, no errors.", a.Reason);

            // A warning limit of 30 is refused, and the default warning of 70 then makes 75 count
            // as hot.
            d.Temperature = new TemperatureInfo { CurrentC = 75, WarningC = 30 };
            a = Health.Assess(d);
            Assert.False(a.TempLimitsFromDrive);
            Assert.Equal(70, a.TempWarnC);
            Assert.Equal("23% of its rated life used, no errors, but it's running hot (75 °C).", a.Reason);

            // A limit past 120 °C is not the drive's either, so the defaults are not passed off as its own.
            d.Temperature = new TemperatureInfo { CurrentC = 75, WarningC = 130 };
            Assert.False(Health.Assess(d).TempLimitsFromDrive);

            // An ATA drive whose statistics give a spec maximum of 70: that becomes the critical
            // limit, the warning is 5 below it, and a reading of 72 brings Caution.
            Drive ssd = new Drive { BusType = 0x0B, MediaType = 4, HealthStatus = 0, Stats = new AtaStatistics { SpecMaxTemperatureC = 70, TemperatureC = 72 } };
            a = Health.Assess(ssd);
            Assert.Equal(65, a.TempWarnC);
            Assert.Equal(70, a.TempCritC);
            Assert.Equal("Caution", a.Verdict);
        }
    }
}
