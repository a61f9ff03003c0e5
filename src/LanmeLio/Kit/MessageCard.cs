/*
 * Paints a message card: a dot in the tone's colour, a heading wrapped in the Heading font,
 * wrapped body text, and a row of action buttons below. ButtonTop computes where the buttons start
 * from the wrapped heights, and MeasureHeight, LayoutChildren and PaintContent all use it, so that
 * painting, button placement and the height reported to the window agree.
 */
using System;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit {
    /// <summary>
    /// A tone dot, a heading, wrapped text and a row of buttons. It paints its own heading in
    /// Heading rather than using Title, because it stands alone in the window.
    /// </summary>
    internal sealed class MessageCard : CardBase {
        private readonly Tone tone;
        private readonly string heading, text;

        public MessageCard(Theme t, Tone tone, string title, string text) : base(t) {
            this.tone = tone; heading = title; this.text = text;
        }

        /// <summary>
        /// Each action becomes a button placed after the earlier ones. The card's height grows only
        /// when its owner measures it again.
        /// </summary>
        public void AddAction(string label, ButtonKind kind, string glyph, Action action) {
            var b = new FlatButton(T, label, kind, glyph);
            if (action != null) b.Click += delegate { action(); };
            AddButton(b); LayoutChildren(); Invalidate();
        }

        private int TextLeft { get { return Pad + T.S(24); } }
        /// <summary>
        /// The text starts S(24) right of the padding, to leave room for the tone dot, and keeps at
        /// least S(80) of width.
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(80), width - Pad - TextLeft); }

        /// <summary>The top of the button row: heading, S(10), text, S(20).</summary>
        private int ButtonTop(int width) {
            int w = TextWidth(width), hh = Ui.WrappedHeight(heading, T.Heading, w);
            // When the heading is empty its S(10) gap is left out too. Example: a heading of 20
            // and text of 40 give Pad + 20 + S(10) + 40 + S(20).
            return Pad + hh + (hh > 0 ? T.S(10) : 0) + Ui.WrappedHeight(text, T.Body, w) + T.S(20);
        }

        private FlatButton[] Buttons { get { return Controls.OfType<FlatButton>().ToArray(); } }

        public override int MeasureHeight(int width) {
            var buttons = Buttons;
            // With no buttons the S(20) gap above the row is taken back, so the card ends Pad
            // below the text.
            return ButtonTop(width) + (buttons.Length > 0 ? buttons.Max(b => b.Height) : -T.S(20)) + Pad;
        }

        protected override void LayoutChildren() {
            int x = TextLeft, y = ButtonTop(Width);
            // Buttons follow their order in Controls, left to right, S(10) apart.
            foreach (var b in Buttons) { b.Location = new Point(x, y); x += b.Width + T.S(10); }
        }

        protected override void PaintContent(Graphics g) {
            int w = TextWidth(Width), hh = Ui.WrappedHeight(heading, T.Heading, w), line = Ui.Measure("Ag", T.Heading).Height;
            Ui.Dot(g, Palette.Of(tone), Pad + T.F(7), Pad + line / 2f, T.F(7));
            Ui.Wrapped(g, heading, T.Heading, Palette.Text, new Rectangle(TextLeft, Pad, w, hh));
            int y = Pad + hh + (hh > 0 ? T.S(10) : 0);
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, y, w, Ui.WrappedHeight(text, T.Body, w)));
        }
    }
}
