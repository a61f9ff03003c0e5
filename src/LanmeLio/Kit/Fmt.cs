using System;
using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Display texts. Invariant culture throughout, so the numbers read the same on every
    /// Windows language and match the English texts around them.
    /// </summary>
    internal static class Fmt
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>"1 drive", "1,412 read errors".</summary>
        public static string Plural(long n, string one, string many)
        {
            return n.ToString("N0", C) + " " + (n == 1 ? one : many);
        }

        /// <summary>
        /// Decimal units, as drives are sold: "512 GB", "1 TB", "1.5 TB", "40.9 GB". One decimal
        /// below 100, none above.
        /// </summary>
        public static string Bytes(long bytes)
        {
            if (bytes < 1000) return bytes.ToString(C) + " B";
            double v = bytes;
            int unit = 0;
            // From 100 up no decimal is shown, so 999.5 GB would round to "1000 GB"; the loop moves it on to "1 TB".
            while (v >= 999.5 && unit < Units.Length - 1) { v /= 1000; unit++; }
            return v.ToString(v >= 100 ? "0" : "0.#", C) + " " + Units[unit];
        }

        public static string Celsius(int c)
        {
            return c.ToString(C) + " °C";
        }

        /// <summary>A running time: "20 hours", "12 days", "8 months", "3.5 years".</summary>
        public static string Age(double hours)
        {
            double days = hours / 24;
            if (days < 2) return Count(Math.Round(hours), "hour", "hours");
            if (days < 45) return Count(Math.Round(days), "day", "days");
            double months = Math.Round(days / 30.44);
            if (months < 12) return Count(months, "month", "months");
            return Count(Math.Round(days / 365.25, 1), "year", "years");
        }

        /// <summary>"14 min", "3 h 20 min", "5 h".</summary>
        public static string Duration(TimeSpan span)
        {
            long minutes = (long)Math.Round(Math.Max(0, span.TotalMinutes));
            if (minutes < 60) return minutes.ToString(C) + " min";
            long h = minutes / 60, m = minutes % 60;
            return h.ToString("N0", C) + " h" + (m > 0 ? " " + m.ToString(C) + " min" : "");
        }

        /// <summary>Cuts text to max characters, the last one an ellipsis.</summary>
        public static string Short(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 1)).TrimEnd() + "…";
        }

        static string Count(double n, string one, string many)
        {
            return n.ToString("#,0.#", C) + " " + (n == 1 ? one : many);
        }
    }
}
