using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Fonts and lengths for one DPI. The window builds a new theme when Windows' preferences
    /// change, so nothing here ever rescales.
    /// </summary>
    internal sealed class Theme
    {
        const string Family = "Segoe UI";

        public Theme(int dpi)
        {
            Dpi = dpi > 0 ? dpi : 96;
            Body = Make(14, FontStyle.Regular);
            BodyBold = Make(14, FontStyle.Bold);
            Small = Make(12.5, FontStyle.Regular);
            SmallBold = Make(12.5, FontStyle.Bold);
            Title = Make(16, FontStyle.Bold);
            Heading = Make(22, FontStyle.Bold);
            Big = Make(26, FontStyle.Bold);
            // Missing fonts fall back to a default family, so on machines without it the glyphs
            // show as boxes instead of failing.
            Icon = new Font("Segoe MDL2 Assets", F(14), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public int Dpi { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Title { get; private set; }
        /// <summary>The window title and message headings.</summary>
        public Font Heading { get; private set; }
        /// <summary>Big numbers: scores and volume fill.</summary>
        public Font Big { get; private set; }
        public Font Icon { get; private set; }

        /// <summary>Scales a 96-dpi length to this DPI, rounded.</summary>
        public int S(int px)
        {
            return (int)Math.Round(px * Dpi / 96.0);
        }

        public float F(double px)
        {
            return (float)(px * Dpi / 96.0);
        }

        /// <summary>
        /// Pixel units, not points, so font sizes follow Dpi exactly like every other length,
        /// whatever DPI the drawing surface reports.
        /// </summary>
        Font Make(double px, FontStyle style)
        {
            return new Font(Family, F(px), style, GraphicsUnit.Pixel);
        }
    }
}
