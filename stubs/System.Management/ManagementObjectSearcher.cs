// Stand-in for Windows WMI (System.Management), which Mono does not implement. It answers only the
// Win32_Printer query of RawPrinter.UsbQueues: the local print queues are the folders of the spool
// folder named by the environment variable PRINT_SPOOL, each with a file "port" naming its port.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management {
    public sealed class ManagementObject : IDisposable {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        public object this[string name] { get { object value; return properties.TryGetValue(name, out value) ? value : null; } }
        public void Dispose() { }
    }
    public sealed class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }
    public sealed class ManagementObjectSearcher : IDisposable {
        public ManagementObjectSearcher(string query) { }
        public ManagementObjectCollection Get() {
            var items = new List<ManagementObject>();
            var spool = Environment.GetEnvironmentVariable("PRINT_SPOOL");
            if (string.IsNullOrEmpty(spool) || !Directory.Exists(spool)) return new ManagementObjectCollection(items);
            var folders = Directory.GetDirectories(spool); Array.Sort(folders, StringComparer.Ordinal);
            foreach (var folder in folders) {
                var port = Path.Combine(folder, "port");
                if (!File.Exists(port)) continue;
                items.Add(new ManagementObject(new Dictionary<string, object> { { "Name", Path.GetFileName(folder) }, { "PortName", File.ReadAllText(port).Trim() }, { "Local", true } }));
            }
            return new ManagementObjectCollection(items);
        }
        public void Dispose() { }
    }
}
