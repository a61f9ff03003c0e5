using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        /// <summary>
        /// Opens the address in the default browser. Without a browser (or a shell that can start
        /// one) the user gets the address to open it by hand.
        /// </summary>
        public static void Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                // Only the shell launch matters, so the returned process handle is released at once.
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception) { MessageBox.Show(owner, "Could not open your browser. The address is:\n\n" + url, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (InvalidOperationException) { }
        }
    }
}
