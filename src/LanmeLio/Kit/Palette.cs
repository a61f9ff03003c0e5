using System;
using System.Drawing;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Light or dark colors, after Windows' app mode setting. Painting reads these at paint time,
    /// so Reload followed by a repaint switches the whole window.
    /// </summary>
    internal static class Palette
    {
        const string Key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Indexed by Tone (Neutral, Good, Warn, Bad, Info). Ink is darker in the light theme
        /// because amber and green on white fail contrast as text.
        /// </summary>
        static readonly int[] OfLight = { 0x9A9A9A, 0x0F8A3C, 0xE09400, 0xD13438, 0x0067C0 };
        static readonly int[] OfDark = { 0x8C8C8C, 0x6CCB5F, 0xF5B83D, 0xFF6B6B, 0x4CC2FF };
        static readonly int[] InkLight = { 0x1B1B1B, 0x0B6A2E, 0x8F5B00, 0xC42B1C, 0x005FB8 };
        static readonly int[] InkDark = { 0xF2F2F2, 0x6CCB5F, 0xFCD34D, 0xFF99A4, 0x99D9FF };

        static bool dark;

        static Palette()
        {
            Reload();
        }

        public static Color Text { get { return P(0x1B1B1B, 0xF2F2F2); } }
        public static Color Muted { get { return P(0x5E5E5E, 0xA8A8A8); } }
        public static Color Border { get { return P(0xE3E3E3, 0x3A3A3A); } }
        public static Color Page { get { return P(0xF3F3F3, 0x202020); } }
        public static Color Card { get { return P(0xFFFFFF, 0x2B2B2B); } }
        public static Color Accent { get { return P(0x0067C0, 0x4CC2FF); } }
        /// <summary>Text on Accent: the dark theme's accent is light, so its text is black.</summary>
        public static Color AccentText { get { return P(0xFFFFFF, 0x000000); } }

        /// <summary>Re-reads the setting; an absent or unreadable value means light.</summary>
        public static void Reload()
        {
            try
            {
                object v = Registry.GetValue(Key, "AppsUseLightTheme", null);
                dark = v is int && (int)v == 0;
            }
            catch (SecurityException) { dark = false; }
            catch (IOException) { dark = false; }
        }

        /// <summary>The tone's color for dots, rings and bars.</summary>
        public static Color Of(Tone t)
        {
            return P(OfLight[(int)t], OfDark[(int)t]);
        }

        /// <summary>The tone's color as text on Card; Neutral is plain Text.</summary>
        public static Color Ink(Tone t)
        {
            return P(InkLight[(int)t], InkDark[(int)t]);
        }

        /// <summary>A pale wash of the tone over Card, for banners and chips.</summary>
        public static Color Tint(Tone t)
        {
            return Mix(Card, Of(t), dark ? 0.2 : 0.12);
        }

        /// <summary>Blends a toward b by amount (0..1).</summary>
        public static Color Mix(Color a, Color b, double amount)
        {
            Func<int, int, int> m = (x, y) => (int)Math.Round(x + (y - x) * amount);
            return Color.FromArgb(m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
        }

        static Color P(int light, int darkRgb)
        {
            return Color.FromArgb(unchecked((int)0xFF000000) | (dark ? darkRgb : light));
        }
    }
}
