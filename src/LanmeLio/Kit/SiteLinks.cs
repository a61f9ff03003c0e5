using System;
using System.Collections.Generic;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>Addresses on lanmelio.com. Queries carry only what the privacy text names.</summary>
    internal static class SiteLinks
    {
        public const string Root = "https://lanmelio.com";

        /// <summary>
        /// A /go/ address; the site picks the page for the target. Targets are fixed names in the
        /// code, so only the query is escaped.
        /// </summary>
        public static string Go(string target, Dictionary<string, string> query)
        {
            StringBuilder sb = new StringBuilder(Root + "/go/" + target);
            char sep = '?';
            if (query != null)
            {
                foreach (KeyValuePair<string, string> kv in query)
                {
                    if (kv.Value == null) continue;
                    sb.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                    sep = '&';
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pairs of key and value. A null value leaves its key out, so callers pass optional
        /// values inline.
        /// </summary>
        public static Dictionary<string, string> P(params string[] keyValues)
        {
            var d = new Dictionary<string, string>();
            if (keyValues == null) return d;
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                if (keyValues[i] != null && keyValues[i + 1] != null) d[keyValues[i]] = keyValues[i + 1];
            }
            return d;
        }

        /// <summary>
        /// The PC's maker and model only; the privacy text allows nothing else about the machine.
        /// A new dictionary each time, because callers add their own keys.
        /// </summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            var d = new Dictionary<string, string>();
            if (m == null) return d;
            if (!string.IsNullOrWhiteSpace(m.Manufacturer)) d["maker"] = m.Manufacturer.Trim();
            if (!string.IsNullOrWhiteSpace(m.Model)) d["model"] = m.Model.Trim();
            return d;
        }
    }
}
