using System;
using System.Drawing;

namespace LanmeLio.Kit {
    /// <summary>
    /// A big value with its unit, an optional chip and bar, and a wrapped sub line. The label
    /// is the card title.
    /// </summary>
    internal sealed class StatCard : CardBase {
        private string value, unit, sub, chip;
        private Tone tone;
        private double fraction = double.NaN;

        public StatCard(Theme t, string label) : base(t) { Title = label; }

        public string Label { get { return Title; } set { Title = value; } }

        /// <summary>Null for no chip; otherwise a small rounded chip in the tone's colors right of the value.</summary>
        public string ChipText { get { return chip; } set { chip = value; Invalidate(); } }

        /// <summary>0..1 fills the bar; NaN, the default, leaves the bar out.</summary>
        public double Fraction {
            get { return fraction; }
            set { fraction = double.IsNaN(value) ? value : Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        public void Set(string newValue, string newUnit, string newSub, Tone newTone) {
            value = newValue; unit = newUnit; sub = newSub; tone = newTone; Invalidate();
        }

        private bool HasBar { get { return !double.IsNaN(fraction); } }
        private int SubWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }

        /// <summary>Value row, then the bar with its S(12) gap (S(18) in all), then S(10) and the sub line.</summary>
        public override int MeasureHeight(int width) {
            int h = Pad + TitleHeight + Ui.Measure("Ag", T.Big).Height;
            if (HasBar) h += T.S(18);
            int sh = Ui.WrappedHeight(sub, T.Small, SubWidth(width));
            return h + (sh > 0 ? T.S(10) + sh : 0) + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight, inner = Width - Pad * 2;
            int vw = Ui.Measure(value, T.Big).Width, vh = Ui.Measure("Ag", T.Big).Height, uh = Ui.Measure("Ag", T.Body).Height;
            // Only warnings color the number; a Neutral or Good value reads as plain text.
            Color ink = tone == Tone.Warn || tone == Tone.Bad ? Palette.Ink(tone) : Palette.Text;
            Ui.TextAt(g, value, T.Big, ink, Pad, y);
            // The unit's bottom sits a little above the big text's bottom, near its baseline.
            Ui.TextAt(g, unit, T.Body, Palette.Muted, Pad + vw + T.S(6), y + vh - uh - T.S(4));
            if (!string.IsNullOrEmpty(chip)) {
                Size cs = Ui.Measure(chip, T.SmallBold);
                int cw = cs.Width + T.S(16), ch = cs.Height + T.S(6), cx = Pad + inner - cw, cy = y + (vh - ch) / 2;
                Ui.Fill(g, Palette.Tint(tone), new RectangleF(cx, cy, cw, ch), ch / 2f);
                Ui.TextAt(g, chip, T.SmallBold, Palette.Ink(tone), cx + T.S(8), cy + T.S(3));
            }
            y += vh;
            if (HasBar) {
                var bar = new RectangleF(Pad, y + T.S(12), inner, T.S(6));
                Ui.Fill(g, Palette.Border, bar, T.F(3));
                // A Neutral tone fills in Accent: grey on grey would hide how full the volume is.
                bar.Width = (float)(inner * fraction);
                Ui.Fill(g, tone == Tone.Neutral ? Palette.Accent : Palette.Of(tone), bar, T.F(3));
                y += T.S(18);
            }
            int sh = Ui.WrappedHeight(sub, T.Small, SubWidth(Width));
            if (sh > 0) Ui.Wrapped(g, sub, T.Small, Palette.Muted, new Rectangle(Pad, y + T.S(10), SubWidth(Width), sh));
        }
    }
}
