using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.DiskHealth;
using LanmeLio.Kit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskHealth.Tests
{
    /// <summary>
    /// A MainWindow built from a job's arguments and shown on one UI thread with a message loop, as Program runs it;
    /// the test reads it back through that thread once its scan has rendered.
    /// </summary>
    internal sealed class Shown : IDisposable
    {
        static Control ui;

        public readonly MainWindow Window;

        public Shown(int width, params string[] args)
        {
            if (ui == null)
            {
                AppInfo.Init("LanmeLio Disk Health", "disk", "1.0");
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
            }
            Window = On(() => { var w = new MainWindow(args); w.Show(); w.ClientSize = new System.Drawing.Size(width, 900); return w; });
            WaitRendered();
        }

        public static T On<T>(Func<T> f) { return (T)ui.Invoke(f); }

        /// <summary>Waits until the busy view has given way to cards or a message.</summary>
        public void WaitRendered()
        {
            for (int i = 0; i < 600; i++)
            {
                if (On(() => !Get<Control>(Window, "busy").Visible && (Cards.Length > 0 || Message != null))) return;
                Thread.Sleep(50);
            }
            throw new TimeoutException("the scan never rendered");
        }

        public CardBase[] Cards { get { return On(() => Get<CardBase[]>(Window, "cards")); } }
        public MessageCard Message { get { return On(() => Get<MessageCard>(Window, "message")); } }
        public string Subtitle { get { return On(() => Window.Header.Subtitle); } }
        public ScanResult Last { get { return Get<ScanResult>(Window, "last"); } }
        public T[] Of<T>() { return Cards.OfType<T>().ToArray(); }

        public void Click(Control owner, string text)
        {
            On(() =>
            {
                Control b = owner.Controls.OfType<FlatButton>().First(x => x.Text == text);
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty });
                return 0;
            });
        }

        public static T Get<T>(object o, string field)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }

        /// <summary>A host file for the WMI stand-in, in the form of stubs/host.xml, pointed at for this test.</summary>
        public static void Host(string xml)
        {
            string path = Path.Combine(Path.GetTempPath(), "diskhealth-test-host.xml");
            File.WriteAllText(path, "<host>" + xml + "</host>");
            Environment.SetEnvironmentVariable("WMI_HOST_FILE", path);
        }

        public void Dispose() { On(() => { Window.Close(); Window.Dispose(); return 0; }); }
    }
}
