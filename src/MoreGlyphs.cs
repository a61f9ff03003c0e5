using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
    /// <summary>Extra Segoe MDL2 Assets glyphs, on top of the shared set.</summary>
    internal static class MoreGlyphs
    {
        /// <summary>
        /// Private-use codepoints; they show as chevrons only when drawn in Segoe MDL2 Assets.
        /// </summary>
        public const string ChevronDown = "\uE70D";
        public const string ChevronUp = "\uE70E";
    }
}
