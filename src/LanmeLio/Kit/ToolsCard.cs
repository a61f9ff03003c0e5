using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    /// <summary>The last card of a dashboard: one line about LanmeLio's other apps and a link to them.</summary>
    internal sealed class ToolsCard : CardBase {
        private const string Url = "https://lanmelio.com/apps";
        private const string Line = "Other small apps from LanmeLio for your PC.";
        private readonly FlatButton link;

        /// <summary>window owns any message Links.Open shows when the browser can't start.</summary>
        public ToolsCard(Theme t, Form window) : base(t) {
            Title = "More tools";
            link = new FlatButton(t, "See all apps", ButtonKind.Link, Glyphs.Globe);
            link.Click += delegate { Links.Open(window, Url); };
            AddButton(link); LayoutChildren();
        }

        private int TextWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }

        public override int MeasureHeight(int width) {
            return Pad + TitleHeight + Ui.WrappedHeight(Line, T.Body, TextWidth(width)) + T.S(8) + link.Height + Pad;
        }

        protected override void LayoutChildren() {
            // Returns when the Title setter calls it, before the constructor has assigned link.
            if (link == null) return;
            // The Link kind has no fill, so shifting it left by its inset lines its glyph up with the text.
            link.Location = new Point(Pad - T.S(6), Pad + TitleHeight + Ui.WrappedHeight(Line, T.Body, TextWidth(Width)) + T.S(8));
        }

        protected override void PaintContent(Graphics g) {
            int w = TextWidth(Width);
            Ui.Wrapped(g, Line, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, w, Ui.WrappedHeight(Line, T.Body, w)));
        }
    }
}
