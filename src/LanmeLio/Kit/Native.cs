using System;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// System metrics the layout needs. Managed only: there is no user32 under Mono.
    /// </summary>
    internal static class Native
    {
        /// <summary>The vertical scrollbar's width, reported at 96 dpi, scaled to dpi.</summary>
        public static int ScrollBarWidth(int dpi)
        {
            return (int)Math.Round(SystemInformation.VerticalScrollBarWidth * dpi / 96.0);
        }
    }
}
