using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit {
    /// <summary>
    /// A ring filled to the score, the big text inside it, the verdict beside it and the sub
    /// lines below, each wrapped on its own.
    /// </summary>
    internal sealed class ScoreCard : CardBase {
        private double? score;
        private string big, verdict;
        private string[] lines = new string[0];
        private Tone tone;

        public ScoreCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>A null score draws the empty track only, for drives without health data.</summary>
        public void Set(double? newScore, string bigText, string verdictText, Tone newTone, string sub) {
            score = newScore; big = bigText; verdict = verdictText; tone = newTone;
            lines = string.IsNullOrEmpty(sub) ? new string[0] : sub.Split('\n');
            Invalidate();
        }

        private int Ring { get { return T.S(96); } }
        private int Gap { get { return T.S(16); } }
        private int VerdictWidth(int width) { return Math.Max(T.S(40), width - Pad * 2 - Ring - Gap); }
        /// <summary>A verdict too wide for one line in Heading drops to Title, so a word is never split.</summary>
        private Font VerdictFont(int width) { return Ui.Measure(verdict, T.Heading).Width <= VerdictWidth(width) ? T.Heading : T.Title; }
        private int LinesWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }

        /// <summary>Each sub line after the first adds an S(4) gap, as PaintContent draws them.</summary>
        private int LinesHeight(int width) {
            int h = 0;
            foreach (var line in lines) if (line.Length > 0) h += (h > 0 ? T.S(4) : 0) + Ui.WrappedHeight(line, T.Small, LinesWidth(width));
            return h;
        }

        public override int MeasureHeight(int width) {
            int top = Math.Max(Ring, Ui.WrappedHeight(verdict, VerdictFont(width), VerdictWidth(width)));
            int sub = LinesHeight(width);
            return Pad + TitleHeight + top + (sub > 0 ? T.S(14) + sub : 0) + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight, ring = Ring;
            Font vf = VerdictFont(Width);
            int vw = VerdictWidth(Width), vh = Ui.WrappedHeight(verdict, vf, vw), top = Math.Max(ring, vh);
            float stroke = T.F(9);
            // The pen is centred on the arc, so the arc's box is inset by half the stroke.
            var box = new RectangleF(Pad + stroke / 2, y + (top - ring) / 2 + stroke / 2, ring - stroke, ring - stroke);
            var old = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var track = new Pen(Palette.Border, stroke)) g.DrawEllipse(track, box);
            if (score.HasValue && score.Value > 0)
                using (var pen = new Pen(Palette.Of(tone), stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, box, -90, (float)(360 * Math.Min(100, score.Value) / 100));
            g.SmoothingMode = old;
            if (!string.IsNullOrEmpty(big)) {
                // Text too wide for the ring's hole drops to Heading before being cut.
                int inner = ring - (int)(stroke * 2) - T.S(4);
                Font f = Ui.Measure(big, T.Big).Width <= inner ? T.Big : T.Heading;
                Size bs = Ui.Measure(big, f);
                Ui.TextFit(g, big, f, Palette.Text, Pad + (ring - Math.Min(inner, bs.Width)) / 2, y + (top - bs.Height) / 2, inner);
            }
            Ui.Wrapped(g, verdict, vf, Palette.Ink(tone), new Rectangle(Pad + ring + Gap, y + (top - vh) / 2, vw, vh));
            y += top + T.S(14);
            int lw = LinesWidth(Width);
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Length == 0) continue;
                int h = Ui.WrappedHeight(lines[i], T.Small, lw);
                // The first line reads as a caption; later lines carry the explanation, so they use Text.
                Ui.Wrapped(g, lines[i], T.Small, i == 0 ? Palette.Muted : Palette.Text, new Rectangle(Pad, y, lw, h));
                y += h + T.S(4);
            }
        }
    }
}
