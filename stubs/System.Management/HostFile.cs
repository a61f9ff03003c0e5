// Part of the System.Management stand-in: it stands in for a Windows host's WMI repository. Reads the XML
// host file named by WMI_HOST_FILE and answers "SELECT a, b FROM Class" and "SELECT * FROM Class" from it.
// It parses and projects; it knows nothing of the classes in the file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Management
{
    internal static class HostFile
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);

        // The CIM type names the file may use, with "[]" for arrays; datetime is a DMTF string, as WMI gives it.
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "boolean", typeof(bool) },
            { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) }, { "uint16", typeof(ushort) }, { "sint16", typeof(short) },
            { "uint32", typeof(uint) }, { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) },
        };

        public static List<ManagementBaseObject> Select(string ns, string wql)
        {
            // WHERE and the rest of WQL are not understood: rather an error than rows the query did not ask for.
            Match m = Wql.Match(wql ?? "");
            if (!m.Success) { throw new ManagementException("Invalid query: " + wql); }
            string[] names = m.Groups[1].Value == "*" ? null : m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            XElement space = Load().Elements("namespace").FirstOrDefault(e => Normalize((string)e.Attribute("name")) == Normalize(ns ?? @"root\cimv2"));
            if (space == null) { throw new ManagementException("Invalid namespace: " + ns); }
            return Instances(space, m.Groups[2].Value, names);
        }

        /// <summary>The instance elements of a class directly under parent; a null class takes them all, null names every property.</summary>
        public static List<ManagementBaseObject> Instances(XElement parent, string cls, string[] names)
        {
            List<ManagementBaseObject> list = new List<ManagementBaseObject>();
            foreach (XElement e in parent.Elements("instance"))
            {
                if (cls == null || string.Equals((string)e.Attribute("class"), cls, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new ManagementObject(e, Project(e, names)));
                }
            }
            return list;
        }

        private static XElement Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_HOST_FILE");
            if (string.IsNullOrEmpty(path)) { throw new ManagementException("WMI_HOST_FILE is not set"); }
            try { return XDocument.Load(path).Root; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                throw new ManagementException("Cannot read the host file " + path + ": " + ex.Message, ex);
            }
        }

        /// <summary>"root/cimv2" and "root\CIMV2" name the same namespace.</summary>
        private static string Normalize(string ns)
        {
            return (ns ?? "").Replace('/', '\\').Trim('\\').ToLowerInvariant();
        }

        private static List<PropertyData> Project(XElement instance, string[] names)
        {
            List<XElement> own = instance.Elements("prop").ToList();
            if (names == null) { return own.Select(p => new PropertyData((string)p.Attribute("name"), Value(p))).ToList(); }
            List<PropertyData> props = new List<PropertyData>();
            foreach (string n in names)
            {
                // A selected property the instance lacks is there with a null value, as a null property is in WMI.
                XElement p = own.FirstOrDefault(x => string.Equals((string)x.Attribute("name"), n, StringComparison.OrdinalIgnoreCase));
                props.Add(p == null ? new PropertyData(n, null) : new PropertyData((string)p.Attribute("name"), Value(p)));
            }
            return props;
        }

        /// <summary>Typed as WMI types it, so the callers' casts and Convert calls behave the same.</summary>
        private static object Value(XElement p)
        {
            string type = ((string)p.Attribute("type") ?? "string").Trim().ToLowerInvariant();
            bool isArray = type.EndsWith("[]");
            Type t;
            if (!Types.TryGetValue(isArray ? type.Substring(0, type.Length - 2) : type, out t))
            {
                throw new ManagementException("Host file: unknown type " + type + " of " + (string)p.Attribute("name"));
            }
            try
            {
                if (!isArray) { return Parse(p.Value, t); }
                List<XElement> items = p.Elements("v").ToList();
                Array a = Array.CreateInstance(t, items.Count);
                for (int i = 0; i < items.Count; i++) { a.SetValue(Parse(items[i].Value, t), i); }
                return a;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                throw new ManagementException("Host file: bad " + type + " value of " + (string)p.Attribute("name"), ex);
            }
        }

        private static object Parse(string text, Type t)
        {
            if (t == typeof(string)) { return text; }
            // An empty number reads as a null property.
            if (text.Trim().Length == 0) { return null; }
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }
    }
}
