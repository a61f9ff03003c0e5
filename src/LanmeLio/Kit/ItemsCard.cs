using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit {
    /// <summary>
    /// One row of an ItemsCard. Glyph, when set, is shown in place of the tone dot; an action
    /// adds a button under the detail.
    /// </summary>
    internal sealed class Item {
        public Item(Tone tone, string title, string detail) { Tone = tone; Title = title; Detail = detail; ActionKind = ButtonKind.Secondary; }
        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Value { get; set; }
        public string Glyph { get; set; }
        public string Detail { get; set; }
        public ButtonKind ActionKind { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        /// <summary>Returns the item itself, so it can be built and added in one expression.</summary>
        public Item WithAction(string text, string glyph, Action action) { ActionText = text; ActionGlyph = glyph; Action = action; return this; }
    }

    internal sealed class ItemsCard : CardBase {
        private readonly List<Item> items = new List<Item>();
        /// <summary>Parallel to items; null where an item has no action.</summary>
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>
        /// Buttons are rebuilt on every call: an item's kind can differ from the button that
        /// held its place before, and FlatButton.Kind is fixed.
        /// </summary>
        public void SetItems(IEnumerable<Item> list) {
            foreach (var old in buttons.Where(b => b != null)) { Controls.Remove(old); old.Dispose(); }
            items.Clear(); buttons.Clear();
            if (list != null) items.AddRange(list.Where(i => i != null));
            foreach (var it in items) {
                FlatButton b = null;
                if (it.Action != null) {
                    var item = it;
                    b = new FlatButton(T, item.ActionText, item.ActionKind, item.ActionGlyph);
                    b.Click += delegate { item.Action(); };
                    AddButton(b);
                }
                buttons.Add(b);
            }
            LayoutChildren(); Invalidate();
        }

        protected override void LayoutChildren() { Walk(Width, null, true); }
        public override int MeasureHeight(int width) { return Walk(width, null, false); }
        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }

        /// <summary>
        /// Measuring, placing the buttons and painting share this one pass, so the three cannot
        /// disagree. Draws only when g is set and moves buttons only when place is set; returns
        /// the card height.
        /// </summary>
        private int Walk(int width, Graphics g, bool place) {
            int x = Pad + T.S(28), w = Math.Max(T.S(80), width - Pad - x), y = Pad + TitleHeight;
            int line = Ui.Measure("Ag", T.BodyBold).Height;
            for (int i = 0; i < items.Count; i++) {
                Item it = items[i];
                if (i > 0) {
                    if (g != null) using (var pen = new Pen(Palette.Border, 1f)) g.DrawLine(pen, x, y + T.S(14), width - Pad, y + T.S(14));
                    y += T.S(28);
                }
                // The value takes at most half the row; the title gets the rest.
                int vw = string.IsNullOrEmpty(it.Value) ? 0 : Math.Min(w / 2, Ui.Measure(it.Value, T.Body).Width + T.S(12));
                if (g != null) {
                    if (!string.IsNullOrEmpty(it.Glyph)) {
                        Size gs = Ui.Measure(it.Glyph, T.Icon);
                        Ui.TextAt(g, it.Glyph, T.Icon, Palette.Of(it.Tone), Pad + (T.S(18) - gs.Width) / 2, y + (line - gs.Height) / 2);
                    }
                    else Ui.Dot(g, Palette.Of(it.Tone), Pad + T.F(9), y + line / 2f, T.F(5));
                    Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, x, y, w - vw);
                    if (vw > 0) Ui.TextFit(g, it.Value, T.Body, Palette.Ink(it.Tone), x + w - vw + T.S(12), y + (line - Ui.Measure("Ag", T.Body).Height) / 2, vw - T.S(12));
                }
                y += line;
                int dh = Ui.WrappedHeight(it.Detail, T.Body, w);
                if (dh > 0) {
                    if (g != null) Ui.Wrapped(g, it.Detail, T.Body, Palette.Muted, new Rectangle(x, y + T.S(4), w, dh));
                    y += T.S(4) + dh;
                }
                FlatButton b = buttons[i];
                if (b != null) {
                    if (place) b.Location = new Point(x, y + T.S(12));
                    y += T.S(12) + b.Height;
                }
            }
            return y + Pad;
        }
    }
}
