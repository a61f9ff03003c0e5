using System;
using System.Drawing;

namespace LanmeLio.Kit {
    /// <summary>
    /// A banner tinted in its tone: a glyph, wrapped text and one button, beside the text when
    /// the text keeps at least S(240), else under it.
    /// </summary>
    internal sealed class NoticeCard : CardBase {
        private Tone tone;
        private string text;
        private FlatButton button;

        public NoticeCard(Theme t) : base(t) { }

        protected override Color Surface { get { return Palette.Tint(tone); } }

        /// <summary>The button is rebuilt because a Bad notice gets the Primary kind, which a FlatButton can't change.</summary>
        public void Set(Tone newTone, string newText, string actionText, Action action) {
            tone = newTone; text = newText; BackColor = Surface;
            if (button != null) { Controls.Remove(button); button.Dispose(); button = null; }
            if (action != null) {
                button = new FlatButton(T, actionText, newTone == Tone.Bad ? ButtonKind.Primary : ButtonKind.Secondary, null);
                button.Click += delegate { action(); };
                AddButton(button);
            }
            LayoutChildren(); Invalidate();
        }

        private int TextLeft { get { return Pad + T.S(30); } }
        private int ButtonWidth { get { return button == null ? 0 : button.Width + T.S(20); } }
        private bool Stacked(int width) { return button != null && width - Pad - TextLeft - ButtonWidth < T.S(240); }
        private int TextWidth(int width) { return Math.Max(T.S(80), width - Pad - TextLeft - (Stacked(width) ? 0 : ButtonWidth)); }

        /// <summary>Side by side, the row is as tall as the taller of text and button.</summary>
        private int Row(int width) {
            int th = Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(text, T.Body, TextWidth(width)));
            if (button == null) return th;
            return Stacked(width) ? th + T.S(12) + button.Height : Math.Max(th, button.Height);
        }

        public override int MeasureHeight(int width) { return Pad + TitleHeight + Row(width) + Pad; }

        protected override void LayoutChildren() {
            if (button == null) return;
            int y = Pad + TitleHeight, row = Row(Width);
            button.Location = Stacked(Width) ? new Point(TextLeft, y + row - button.Height) : new Point(Width - Pad - button.Width, y + (row - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight, row = Row(Width), tw = TextWidth(Width);
            int th = Ui.WrappedHeight(text, T.Body, tw), line = Ui.Measure("Ag", T.Body).Height;
            int ty = Stacked(Width) ? y : y + (row - th) / 2;
            string glyph = tone == Tone.Good ? Glyphs.CheckMark : tone == Tone.Warn || tone == Tone.Bad ? Glyphs.Warning : Glyphs.Info;
            Size gs = Ui.Measure(glyph, T.Icon);
            Ui.TextAt(g, glyph, T.Icon, Palette.Ink(tone), Pad + (T.S(20) - gs.Width) / 2, ty + (line - gs.Height) / 2);
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, ty, tw, th));
        }
    }
}
