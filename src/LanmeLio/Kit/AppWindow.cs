/*
 * Builds the app's window: a header docked over a scrolling panel that shows one view at a time.
 * The view is either a set of cards on a twelve-column grid, one centred message card, or a busy
 * view with the mark and two lines of text. ShowBusy, ShowMessage and ShowCards each clear the
 * previous view through Clear and then call Relayout, which places the visible view and sets the
 * scroll range. RunAsync runs work off the UI thread and drops the results of any run that a newer
 * one has replaced. A system preference change rebuilds the Theme, pushes it to the header, cards,
 * message and busy view, and lays the page out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>A header over a scrolling area that shows cards, one message or the busy view.</summary>
    internal class AppWindow : Form
    {
        readonly AppHeader header;
        readonly ScrollArea content;
        readonly BusyView busy;
        readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// The cards now shown, in layout order; never null, and empty while a message or the busy
        /// view is up.
        /// </summary>
        CardBase[] cards = new CardBase[0];
        /// <summary>
        /// Built anew by each ShowMessage call and disposed by Clear; null when no message is
        /// shown.
        /// </summary>
        MessageCard message;
        /// <summary>
        /// Kept unscaled, so the getter returns the size as set rather than the scaled ClientSize.
        /// </summary>
        Size initialSize;
        /// <summary>
        /// Counts RunAsync calls; a run may report back only while its own number still equals
        /// this.
        /// </summary>
        int runs;

        public AppWindow(MarkGlyph mark)
        {
            // T must exist before the header is built, because the header's constructor lays
            // itself out with it.
            T = new Theme(ReadDpi());
            Text = AppInfo.ProductName;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Page;
            content = new ScrollArea { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Palette.Page };
            busy = new BusyView(this, mark);
            content.Controls.Add(busy);
            // Every resize of the scroll area runs the layout again, so card widths follow the
            // window.
            content.Resize += delegate { Relayout(); };
            header = new AppHeader(this, mark);
            // Docking takes the last added control first: the header claims the top.
            Controls.Add(content);
            Controls.Add(header);
            // Removed again in Dispose.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        public Theme T { get; private set; }
        public AppHeader Header { get { return header; } }
        public string PrivacyText { get; set; }

        /// <summary>The starting client size at 96 dpi.</summary>
        public Size InitialSize
        {
            get { return initialSize; }
            set
            {
                initialSize = value;
                // Capped so a scaled size never opens past the screen's edges.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Each side is the scaled value, but at most the working area less S(40) across
                // and S(80) down.
                ClientSize = new Size(Math.Min(T.S(value.Width), wa.Width - T.S(40)), Math.Min(T.S(value.Height), wa.Height - T.S(80)));
            }
        }

        int ReadDpi()
        {
            // Mono has no DeviceDpi.
            using (Graphics g = CreateGraphics())
            {
                // Reads DpiX from a Graphics for this form; a zero or negative reading falls back
                // to 96.
                int dpi = (int)Math.Round(g.DpiX);
                return dpi > 0 ? dpi : 96;
            }
        }

        /// <summary>
        /// Builds the button with the current theme and wires the optional action and tooltip. The
        /// header places it, and the button is returned so callers can relabel it later through the
        /// header.
        /// </summary>
        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            if (action != null) b.Click += delegate { action(); };
            if (!string.IsNullOrEmpty(tooltip)) tips.SetToolTip(b, tooltip);
            header.Add(b);
            return b;
        }

        /// <summary>
        /// Adds Privacy and then Website. The Privacy box reads PrivacyText when it is clicked, so
        /// the text can be set after this call. Website opens SiteLinks.Root joined with sitePath.
        /// </summary>
        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("Privacy", Glyphs.Shield, ButtonKind.Link, "What this app reads and what it shares", () =>
                MessageBox.Show(this, PrivacyText, AppInfo.ProductName + " " + AppInfo.Version, MessageBoxButtons.OK, MessageBoxIcon.Information));
            AddHeaderButton("Website", Glyphs.Globe, ButtonKind.Link, "Open this app's page on lanmelio.com", () =>
                Links.Open(this, SiteLinks.Root + sitePath));
        }

        public void SetSubtitle(string text) { header.Subtitle = text; }

        public void ShowBusy(string title, string text)
        {
            // Clear hides the busy view, so it is made visible again afterwards; it stays a child
            // of content for the window's whole life.
            Clear();
            busy.Set(title, text);
            busy.Visible = true;
            Relayout();
        }

        /// <summary>
        /// Relayout runs before the caller gets the card and adds buttons to it, so the card's
        /// height takes those buttons into account only at the next Relayout, for example through
        /// ContentReady.
        /// </summary>
        public MessageCard ShowMessage(Tone tone, string title, string text)
        {
            Clear();
            message = new MessageCard(T, tone, title, text);
            content.Controls.Add(message);
            Relayout();
            return message;
        }

        /// <summary>Cards left out are removed, not disposed: the app reuses them.</summary>
        public void ShowCards(params CardBase[] list)
        {
            // Null entries and a null list are dropped, so no null card ever reaches the layout.
            CardBase[] next = Array.FindAll(list ?? new CardBase[0], c => c != null);
            content.SuspendLayout();
            // Only cards missing from the new list are taken out; cards that stay keep their place
            // in the panel.
            foreach (CardBase old in cards) if (Array.IndexOf(next, old) < 0) content.Controls.Remove(old);
            // Emptied before Clear, so Clear leaves the kept cards alone and only drops a message
            // or hides the busy view.
            cards = new CardBase[0];
            Clear();
            for (int i = 0; i < next.Length; i++)
            {
                // A pooled card may have been built before the last theme change.
                if (next[i].T != T) next[i].SetTheme(T);
                // Only new cards are added; kept ones are already children of content and keep
                // their order in Controls.
                if (next[i].Parent != content) content.Controls.Add(next[i]);
            }
            cards = next;
            // No layout pass here, because Relayout sets every card's bounds next.
            content.ResumeLayout(false);
            Relayout();
        }

        /// <summary>
        /// First step of every Show method: removes cards without disposing them, disposes the
        /// message card and hides the busy view.
        /// </summary>
        void Clear()
        {
            foreach (CardBase c in cards) content.Controls.Remove(c);
            cards = new CardBase[0];
            if (message != null) { message.Dispose(); message = null; }
            busy.Visible = false;
            // A new view is placed unscrolled, or it would shift when the scroll range shrinks.
            content.AutoScrollPosition = Point.Empty;
        }

        /// <summary>
        /// For callers to run once a view is filled in: it lays the page out again, sets the scroll
        /// back to the top and focuses the panel.
        /// </summary>
        public void ContentReady()
        {
            Relayout();
            content.AutoScrollPosition = Point.Empty;
            // So the mouse wheel scrolls it, whatever was clicked before.
            content.Focus();
        }

        public void Relayout()
        {
            // Does nothing while content is unset, while it has no width or while the window is
            // minimized.
            if (content == null || content.Width <= 0 || WindowState == FormWindowState.Minimized) return;
            int margin = T.S(22);
            // The scrollbar is always reserved, as in MainWindow.LayoutMode, so the layout
            // doesn't flip when the bar comes and goes.
            int inner = Math.Max(T.S(280), content.Width - Native.ScrollBarWidth(T.Dpi) - margin * 2);
            // AutoScrollPosition is negative when scrolled, so adding it to each page position
            // gives the client position.
            Point o = content.AutoScrollPosition;
            int bottom = 0;
            content.SuspendLayout();
            if (busy.Visible)
            {
                // Fills the visible client area at the current scroll offset.
                busy.Bounds = new Rectangle(o.X, o.Y, content.ClientSize.Width, content.ClientSize.Height);
            }
            else if (message != null)
            {
                // The message is at most S(560) wide and is measured at that width.
                int w = Math.Min(T.S(560), inner), h = message.MeasureHeight(w);
                // Two fifths down the free space, but never above the margin. For example, a
                // client height of 600 and a card of 200 give y = 400 × 2 / 5 = 160.
                int y = Math.Max(margin, (content.ClientSize.Height - h) * 2 / 5);
                message.Bounds = new Rectangle(Math.Max(margin, (content.ClientSize.Width - w) / 2) + o.X, y + o.Y, w, h);
                bottom = y + h + margin;
            }
            else if (cards.Length > 0)
            {
                bottom = LayoutCards(inner, margin, o) + margin;
            }
            // Width 0, so only a vertical range is set. The busy view leaves bottom at 0, so there
            // is nothing to scroll.
            content.AutoScrollMinSize = new Size(0, bottom);
            content.ResumeLayout(true);
        }

        /// <summary>Rows of a 12-column grid, each as tall as its tallest card. Returns the bottom.</summary>
        int LayoutCards(int inner, int margin, Point o)
        {
            int gap = T.S(16);
            // Below S(640) every card gets all twelve columns, so each card sits alone in its row.
            bool narrow = inner < T.S(640);
            // step is one column plus one gap. With inner 939 and gap 16: (939 − 176) / 12 + 16 ≈
            // 79.58.
            float step = (inner - gap * 11) / 12f + gap;
            int y = margin, i = 0;
            var x = new int[cards.Length];
            var w = new int[cards.Length];
            while (i < cards.Length)
            {
                int start = i, used = 0, height = 0;
                while (i < cards.Length)
                {
                    // Span is clamped to 1..12. A card that does not fit the row's remaining
                    // columns starts a new row, unless it is the row's first card.
                    int span = narrow ? 12 : Math.Max(1, Math.Min(12, cards[i].Span));
                    if (i > start && used + span > 12) break;
                    // Both edges come from the grid, so rounding leaves no ragged right edge.
                    x[i] = margin + (int)Math.Round(used * step);
                    // Example with the values above: a first card of span 4 gets x = 22 and w =
                    // round(318.33 − 16) = 302, so it ends at 324. The next card starts at 22 +
                    // round(318.33) = 340, exactly one gap later.
                    w[i] = margin + (int)Math.Round((used + span) * step - gap) - x[i];
                    height = Math.Max(height, cards[i].MeasureHeight(w[i]));
                    used += span;
                    i++;
                }
                // Cards are placed only after the whole row is measured, because all of them take
                // the row's tallest height.
                for (int k = start; k < i; k++) cards[k].Bounds = new Rectangle(x[k] + o.X, y + o.Y, w[k], height);
                y += height + gap;
            }
            // Takes back the gap added after the last row.
            return y - gap;
        }

        /// <summary>
        /// Runs work on the thread pool and reports back on the UI thread, unless a newer run has started since: the
        /// older one, finishing last, would replace what the window now shows.
        /// </summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed)
        {
            // Each call claims a new number, and any earlier run still in flight then fails the
            // check below.
            int run = ++runs;
            ThreadPool.QueueUserWorkItem(delegate
            {
                TResult result = default(TResult);
                Exception error = null;
                // An exception from work is caught on the pool thread and handed to failed on the
                // UI thread.
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                Post(delegate
                {
                    // Example: run 1 starts, then run 2 starts before run 1 ends, so runs is 2.
                    // Run 1's result is then dropped even if it arrives last, and neither done nor
                    // failed is called for it.
                    if (run != runs) return;
                    if (error != null) { if (failed != null) failed(error); }
                    else if (done != null) done(result);
                });
            });
        }

        void Post(MethodInvoker action)
        {
            // Nothing is posted once the window is disposed or has no handle, so a result that
            // arrives then is dropped.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
            // The window closed meanwhile.
            catch (InvalidOperationException) { }
        }

        void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only these four categories rebuild the theme; every other preference change is
            // ignored.
            if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.Color &&
                e.Category != UserPreferenceCategory.VisualStyle && e.Category != UserPreferenceCategory.Window) return;
            // SystemEvents may raise this on its own thread.
            if (InvokeRequired) Post(ApplyTheme); else ApplyTheme();
        }

        /// <summary>
        /// Reloads the palette and builds a new Theme, which also picks up a DPI change, then
        /// passes it to every shown part. Pooled cards that are not on screen keep the old theme
        /// until ShowCards finds their T differs.
        /// </summary>
        void ApplyTheme()
        {
            if (IsDisposed) return;
            Palette.Reload();
            T = new Theme(ReadDpi());
            BackColor = Palette.Page;
            content.BackColor = Palette.Page;
            header.Retheme();
            foreach (CardBase c in cards) c.SetTheme(T);
            if (message != null) message.SetTheme(T);
            // The busy view reads window.T when it paints, so a repaint is enough.
            busy.Invalidate();
            // Runs before Relayout, so anything a subclass changes here is laid out too.
            OnThemeChanged();
            Relayout();
        }

        /// <summary>Called after a new theme is applied, before the layout.</summary>
        protected virtual void OnThemeChanged() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The static event would keep the window alive.
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                tips.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>Shapes, not a glyph font, which not every system has. Other marks share a disc.</summary>
        internal static void PaintMark(Graphics g, MarkGlyph mark, RectangleF r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // s is the largest square that fits in r, centred in it; every shape is scaled from s,
            // so the mark keeps its proportions in any rectangle.
            float s = Math.Min(r.Width, r.Height), x = r.X + (r.Width - s) / 2, y = r.Y + (r.Height - s) / 2;
            if (mark == MarkGlyph.Disk)
            {
                // A hard disk from above: case, platter, spindle and light.
                Ui.Fill(g, Palette.Accent, new RectangleF(x + s * 0.12f, y, s * 0.76f, s), s * 0.14f);
                Ui.Dot(g, Palette.AccentText, x + s * 0.5f, y + s * 0.42f, s * 0.26f);
                Ui.Dot(g, Palette.Accent, x + s * 0.5f, y + s * 0.42f, s * 0.07f);
                Ui.Dot(g, Palette.AccentText, x + s * 0.7f, y + s * 0.85f, s * 0.045f);
            }
            else Ui.Dot(g, Palette.Accent, x + s / 2, y + s / 2, s * 0.45f);
        }

        /// <summary>Selectable, so it can take the focus and the mouse wheel.</summary>
        sealed class ScrollArea : Panel
        {
            public ScrollArea()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.Selectable, true);
            }
        }

        /// <summary>
        /// Paints itself from the window's current theme and the title and text given to Set; it
        /// stays hidden until ShowBusy shows it.
        /// </summary>
        sealed class BusyView : Control
        {
            const TextFormatFlags Centre = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix;
            readonly AppWindow window;
            readonly MarkGlyph mark;
            string title, text;

            public BusyView(AppWindow window, MarkGlyph mark)
            {
                this.window = window;
                this.mark = mark;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                Visible = false;
            }

            public void Set(string newTitle, string newText) { title = newTitle; text = newText; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Theme t = window.T;
                Graphics g = e.Graphics;
                g.Clear(Palette.Page);
                // m is the mark size. w is the text width: S(44) less than the view, at most
                // S(480) and never below S(120).
                int m = t.S(56), w = Math.Max(t.S(120), Math.Min(Width - t.S(44), t.S(480)));
                // The title is one line high, and a long title is cut with an ellipsis rather than
                // wrapped.
                int th = Ui.Measure("Ag", t.Title).Height;
                // The body is measured wrapped at w; an empty body takes no height.
                int bh = string.IsNullOrEmpty(text) ? 0 : TextRenderer.MeasureText(g, text, t.Body, new Size(w, int.MaxValue), Centre | TextFormatFlags.WordBreak).Height;
                // A little above the middle, where a centred block looks centred.
                int y = Math.Max(t.S(22), (Height - m - t.S(20) - th - t.S(6) - bh) * 2 / 5), x = (Width - w) / 2;
                PaintMark(g, mark, new RectangleF((Width - m) / 2f, y, m, m));
                y += m + t.S(20);
                TextRenderer.DrawText(g, title, t.Title, new Rectangle(x, y, w, th), Palette.Text, Centre | TextFormatFlags.EndEllipsis);
                y += th + t.S(6);
                TextRenderer.DrawText(g, text, t.Body, new Rectangle(x, y, w, bh), Palette.Muted, Centre | TextFormatFlags.WordBreak);
            }
        }
    }

    /// <summary>The mark, the product name and subtitle, and the buttons.</summary>
    internal sealed class AppHeader : Control
    {
        readonly AppWindow window;
        readonly MarkGlyph mark;
        readonly List<FlatButton> buttons = new List<FlatButton>();
        string subtitle;

        public AppHeader(AppWindow window, MarkGlyph mark)
        {
            this.window = window;
            this.mark = mark;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Dock = DockStyle.Top;
            // Runs once before any button exists: it sets the colour and the starting height.
            Retheme();
        }

        /// <summary>
        /// Read from the window on every use, so the header follows ApplyTheme without keeping a
        /// theme of its own.
        /// </summary>
        Theme T { get { return window.T; } }
        int Side { get { return T.S(22); } }
        int MarkSize { get { return T.S(34); } }

        internal string Subtitle { get { return subtitle; } set { subtitle = value; Invalidate(); } }

        /// <summary>
        /// A new label can change the button's width, so the row is placed again.
        /// </summary>
        public void Relabel(FlatButton button, string text) { button.SetText(text); Reflow(); }

        internal void Add(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            Reflow();
        }

        internal void Retheme()
        {
            BackColor = Palette.Card;
            foreach (FlatButton b in buttons) b.SetTheme(T);
            Reflow();
        }

        void Reflow()
        {
            int text = Ui.Measure("Ag", T.Heading).Height + Ui.Measure("Ag", T.Small).Height;
            int tallest = MarkSize;
            foreach (FlatButton b in buttons) tallest = Math.Max(tallest, b.Height);
            // Height is the larger of two text lines and the tallest of the mark and buttons, plus
            // S(14) above and below.
            Height = Math.Max(text, tallest) + T.S(14) * 2;
            int x = Width - Side;
            // Buttons are laid right to left from S(22) inside the right edge, S(8) apart, so the
            // last button added sits rightmost.
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, (Height - buttons[i].Height) / 2);
                x -= T.S(8);
            }
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Reflow(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen p = new Pen(Palette.Border)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            int m = MarkSize;
            AppWindow.PaintMark(g, mark, new RectangleF(Side, (Height - m) / 2f, m, m));
            int left = Side + m + T.S(12);
            // The name gets the space between the mark and the leftmost button, less S(16); with
            // no buttons it runs to the right padding.
            int width = (buttons.Count > 0 ? buttons[0].Left : Width - Side) - T.S(16) - left;
            // When the header is too narrow, only the mark and the bottom line are drawn.
            if (width <= 0) return;
            int nameHeight = Ui.Measure("Ag", T.Heading).Height;
            int subHeight = string.IsNullOrEmpty(subtitle) ? 0 : Ui.Measure("Ag", T.Small).Height;
            // Centres the name, or the name and the subtitle, vertically; without a subtitle the
            // name alone is centred.
            int top = (Height - nameHeight - subHeight) / 2;
            Ui.TextFit(g, AppInfo.ProductName, T.Heading, Palette.Text, left, top, width);
            if (subHeight > 0) Ui.TextFit(g, subtitle, T.Small, Palette.Muted, left, top + nameHeight, width);
        }
    }
}
