using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A self-painted button sized to its text and glyph. It keeps no BackColor of its own, so
    /// its corners take the parent's BackColor; a parent that paints another color behind it
    /// must set its BackColor to match.
    /// </summary>
    internal sealed class FlatButton : Control
    {
        Theme t;
        string glyph;
        bool compact, hover;

        public FlatButton(Theme t, string text, ButtonKind kind, string glyph)
        {
            this.t = t; this.glyph = glyph; Kind = kind;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // Without this a quick second click would become a DoubleClick and be lost.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            if (kind == ButtonKind.Link) Cursor = Cursors.Hand;
            SetText(text);
        }

        public ButtonKind Kind { get; private set; }

        /// <summary>Smaller text and height, for buttons inside a card's title row.</summary>
        public bool Compact { get { return compact; } set { compact = value; Fit(); } }
        public string Glyph { get { return glyph; } set { glyph = value; Fit(); } }

        public void SetText(string text)
        {
            Text = text ?? ""; AccessibleName = Text; Fit();
        }

        public void SetTheme(Theme theme)
        {
            t = theme; Fit();
        }

        Font TextFont { get { return compact ? t.Small : t.Body; } }
        int Inset { get { return Kind == ButtonKind.Link ? t.S(6) : t.S(compact ? 10 : 14); } }
        int GlyphWidth { get { return string.IsNullOrEmpty(glyph) ? 0 : t.S(16) + (Text.Length > 0 ? t.S(8) : 0); } }

        void Fit()
        {
            Size = new Size(Inset * 2 + GlyphWidth + Ui.Measure(Text, TextFont).Width, t.S(compact ? 28 : 34));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            var r = new RectangleF(0, 0, Width, Height);
            Color fore;
            switch (Kind)
            {
                case ButtonKind.Primary:
                    Ui.Fill(g, hover ? Palette.Mix(Palette.Accent, Palette.Card, 0.15) : Palette.Accent, r, t.F(5));
                    fore = Palette.AccentText;
                    break;
                case ButtonKind.Secondary:
                    // The Border-colored outer fill leaves a 1px outline around the inner one.
                    Ui.Fill(g, Palette.Border, r, t.F(5));
                    Ui.Fill(g, hover ? Palette.Border : Palette.Page, new RectangleF(1, 1, Width - 2, Height - 2), t.F(4));
                    fore = Palette.Text;
                    break;
                default:
                    if (hover) Ui.Fill(g, Palette.Tint(Tone.Info), r, t.F(5));
                    fore = Palette.Ink(Tone.Info);
                    break;
            }
            int x = Inset;
            if (!string.IsNullOrEmpty(glyph))
            {
                Size gs = Ui.Measure(glyph, t.Icon);
                Ui.TextAt(g, glyph, t.Icon, fore, x + (t.S(16) - gs.Width) / 2, (Height - gs.Height) / 2);
                x += GlyphWidth;
            }
            Ui.TextAt(g, Text, TextFont, fore, x, (Height - Ui.Measure(Text, TextFont).Height) / 2);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    }
}
