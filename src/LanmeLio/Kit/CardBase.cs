using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    /// <summary>
    /// A rounded card with an optional title row. Subclasses position child buttons in
    /// LayoutChildren, report their height in MeasureHeight and draw below the title in
    /// PaintContent; the three must agree on every length.
    /// </summary>
    internal class CardBase : Control {
        private Theme t;
        private string title, titleNote;
        private int span = 12;

        protected CardBase(Theme t) {
            this.t = t;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Surface;
        }

        public Theme T { get { return t; } }

        /// <summary>A new title can add or remove the title row, so children move too.</summary>
        public string Title { get { return title; } set { title = value; LayoutChildren(); Invalidate(); } }
        public string TitleNote { get { return titleNote; } set { titleNote = value; Invalidate(); } }

        /// <summary>Grid columns out of 12; the window reads it on its next layout.</summary>
        public int Span { get { return span; } set { span = Math.Max(1, Math.Min(12, value)); } }

        /// <summary>Also picks up a reloaded Palette: BackColor is what child buttons show in their corners.</summary>
        public void SetTheme(Theme theme) {
            t = theme; BackColor = Surface;
            foreach (var b in Controls.OfType<FlatButton>()) b.SetTheme(theme);
            LayoutChildren(); Invalidate();
        }

        protected int Pad { get { return T.S(20); } }
        protected int TitleHeight { get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.Title).Height + T.S(12); } }

        /// <summary>The card's fill; a tinted card overrides it and resets BackColor when it changes.</summary>
        protected virtual Color Surface { get { return Palette.Card; } }

        protected void AddButton(FlatButton b) { Controls.Add(b); }

        protected virtual void LayoutChildren() { }

        public virtual int MeasureHeight(int width) { return Pad + TitleHeight + Pad; }

        protected virtual void PaintContent(Graphics g) { }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutChildren(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Palette.Page);
            var r = new RectangleF(0, 0, Width, Height);
            // Border first and the fill 1px inside it, which gives an even antialiased outline.
            Ui.Fill(g, Palette.Border, r, T.F(8));
            Ui.Fill(g, Surface, RectangleF.Inflate(r, -1, -1), T.F(7));
            if (!string.IsNullOrEmpty(title)) {
                int inner = Width - Pad * 2, w = Ui.Measure(title, T.Title).Width;
                int th = Ui.Measure("Ag", T.Title).Height, nh = Ui.Measure("Ag", T.Small).Height;
                Ui.TextFit(g, title, T.Title, Palette.Text, Pad, Pad, inner);
                // The note sits on the title's baseline, roughly: both bottoms aligned.
                if (!string.IsNullOrEmpty(titleNote) && w + T.S(10) < inner)
                    Ui.TextFit(g, titleNote, T.Small, Palette.Muted, Pad + w + T.S(10), Pad + th - nh - T.S(1), inner - w - T.S(10));
            }
            PaintContent(g);
        }
    }
}
