using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Start-up, command line and error log shared by the apps.</summary>
    internal static class KitProgram
    {
        static readonly object LogGate = new object();

        /// <summary>Sets up WinForms, runs the window made from args and returns the exit code.</summary>
        public static int Run(string[] args, Func<string[], Form> make)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window survives a UI-thread error; one on another thread ends the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
            using (Form window = make(args ?? new string[0])) Application.Run(window);
            return 0;
        }

        static int Find(string[] args, string name)
        {
            return args == null ? -1 : Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasFlag(string[] args, string flag) { return Find(args, flag) >= 0; }

        /// <summary>The argument after the option name, or null when it is absent or last.</summary>
        public static string Option(string[] args, string name)
        {
            int i = Find(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.Code, "errors.log"); }
        }

        /// <summary>Never throws: it runs in error handlers, where a new failure would hide the first.</summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            try
            {
                // Scans log from worker threads.
                lock (LogGate)
                {
                    string file = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                        " " + AppInfo.Version + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        static void Report(Exception ex)
        {
            LogError(ex);
            MessageBox.Show("Something went wrong: " + (ex != null ? ex.Message : "unknown error") +
                "\n\nThe details were saved to " + LogFile, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
