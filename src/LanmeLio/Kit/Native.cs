using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// System metrics the layout needs. Managed only: there is no user32 under Mono.
    /// </summary>
    internal static class Native
    {
        static int systemDpi;

        /// <summary>The vertical scrollbar's width at the given dpi.</summary>
        public static int ScrollBarWidth(int dpi)
        {
            // SystemInformation reports the width at the screen's dpi, so it is scaled from that,
            // not from 96, to avoid scaling twice.
            int w = SystemInformation.VerticalScrollBarWidth;
            int from = SystemDpi();
            return dpi > 0 && dpi != from ? (int)Math.Round(w * (double)dpi / from) : w;
        }

        static int SystemDpi()
        {
            if (systemDpi == 0)
            {
                try
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) systemDpi = (int)Math.Round(g.DpiX);
                }
                catch (Exception) { }
                if (systemDpi <= 0) systemDpi = 96;
            }
            return systemDpi;
        }
    }
}
