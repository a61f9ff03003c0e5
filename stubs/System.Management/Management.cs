// Stand-in for the .NET Framework's System.Management (WMI client), which Mono only stubs out with
// NotImplementedException. Only the members the app calls are here, each on the same declaring type
// and with the same signature as in the reference assembly the app is compiled against, or Mono
// throws MissingMethodException at run time. The answers come from HostFile.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Management
{
    /// <summary>What WMI throws for a bad namespace, a bad query or a missing property.</summary>
    public class ManagementException : SystemException
    {
        public ManagementException() { }
        public ManagementException(string message) : base(message) { }
        public ManagementException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ManagementScope
    {
        internal readonly string Namespace;
        public ManagementScope(string path) { Namespace = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    /// <summary>Timeout is declared here, not on EnumerationOptions, as in the real one.</summary>
    public abstract class ManagementOptions
    {
        internal ManagementOptions() { Timeout = TimeSpan.MaxValue; }
        public TimeSpan Timeout { get; set; }
    }

    /// <summary>Kept so the app's settings bind; the host file answers at once anyway.</summary>
    public class EnumerationOptions : ManagementOptions
    {
        public EnumerationOptions() { ReturnImmediately = true; Rewindable = true; }
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) { this.scope = scope; this.query = query; }

        /// <summary>Reads the host file afresh on every call, so a test can switch files between queries.</summary>
        public ManagementObjectCollection Get()
        {
            // Without a scope WMI asks the default namespace.
            return new ManagementObjectCollection(HostFile.Select(scope == null ? null : scope.Namespace, query == null ? null : query.Text));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        /// <summary>Nested, and IDisposable, as in the real one: foreach compiles to calls on exactly this type.</summary>
        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { index = Math.Min(index + 1, items.Count); return index < items.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    /// <summary>Component, as in the real one, so that using() and Dispose bind the same way.</summary>
    public class ManagementBaseObject : Component
    {
        private readonly PropertyDataCollection properties;

        internal ManagementBaseObject(List<PropertyData> properties) { this.properties = new PropertyDataCollection(properties); }

        public PropertyDataCollection Properties { get { return properties; } }

        /// <summary>A property that is not in the object (not selected, or not in the file) throws, as in WMI.</summary>
        public object this[string propertyName]
        {
            get
            {
                PropertyData p = properties.Find(propertyName);
                if (p == null) { throw new ManagementException("Not found: " + propertyName); }
                return p.Value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly Xml.Linq.XElement source;

        internal ManagementObject(Xml.Linq.XElement source, List<PropertyData> properties) : base(properties) { this.source = source; }

        /// <summary>The instances of the class nested under this one in the host file; null asks for every class.</summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(HostFile.Instances(source, relatedClass, null));
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }

        /// <summary>Property names are case-insensitive in WMI.</summary>
        internal PropertyData Find(string name)
        {
            return items.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public PropertyDataEnumerator GetEnumerator() { return new PropertyDataEnumerator(items); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Nested, and not IDisposable, as in the real one.</summary>
        public class PropertyDataEnumerator : IEnumerator
        {
            private readonly List<PropertyData> items;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> items) { this.items = items; }
            public PropertyData Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { index = Math.Min(index + 1, items.Count); return index < items.Count; }
            public void Reset() { index = -1; }
        }
    }
}
