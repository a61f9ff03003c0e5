using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
    /// <summary>What Health.Assess makes of one drive: the verdict, the readings behind it and the findings.</summary>
    internal sealed class Assessment
    {
        public Assessment()
        {
            Findings = new List<Finding>();
        }

        public string Verdict { get; set; }
        public Tone Tone { get; set; }
        /// <summary>Null when there is no health data to score.</summary>
        public double? Score { get; set; }
        public string Reason { get; set; }
        public List<Finding> Findings { get; private set; }

        public int? TemperatureC { get; set; }
        public int TempWarnC { get; set; }
        public int TempCritC { get; set; }
        public bool TempLimitsFromDrive { get; set; }
        public double? PowerOnHours { get; set; }
        public double? PowerCycles { get; set; }
        public double? UnsafeShutdowns { get; set; }
        public double? BytesWritten { get; set; }
        /// <summary>Set when the byte count was worked out from a SMART attribute's unit.</summary>
        public bool BytesWrittenApprox { get; set; }
        public int? WearUsed { get; set; }
        public double RatedTbw { get; set; }

        public bool Failing { get { return Tone == Tone.Bad; } }
        public bool AtRisk { get { return Tone == Tone.Warn || Tone == Tone.Bad; } }
    }

    /// <summary>One line of a drive's health findings.</summary>
    internal sealed class Finding
    {
        public Finding(Tone tone, string title, string value, string detail)
        {
            Tone = tone; Title = title; Value = value; Detail = detail;
        }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Value { get; private set; }
        public string Detail { get; private set; }
        /// <summary>Shown in place of the tone dot.</summary>
        public string Glyph { get; set; }
    }
}
