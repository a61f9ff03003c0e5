/*
 * Renders a card that shows a wrapped summary and, when expanded, a striped table of rows, each
 * row marked by its tone. SetData loads the title, the toggle captions, the column settings and
 * the rows. The toggle button calls SetExpanded, which refreshes the button and asks the hosting
 * AppWindow to relayout. MeasureHeight and PaintContent follow the same vertical layout, so the
 * height a host reserves matches what is drawn, and both skip the table while it is collapsed or
 * empty. Column widths are recomputed on each paint from the weights and the measured text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth {
    internal sealed class TableRow {
        /// <summary>
        /// A null cell array becomes an empty one, so painting can read Cells.Length without a null
        /// check.
        /// </summary>
        public TableRow(Tone tone, params string[] cells) { Tone = tone; Cells = cells ?? new string[0]; }
        public Tone Tone { get; private set; }
        public string[] Cells { get; private set; }
    }

    internal sealed class AttributesCard : CardBase {
        private readonly FlatButton toggle;
        private string summary;
        private bool expanded;
        private readonly List<TableRow> rows = new List<TableRow>();
        /// <summary>
        /// headers, weights and right are parallel per-column arrays. weights and right may be
        /// shorter than headers, and every read checks the length first. A weight above zero makes
        /// a column share the leftover space; a zero or missing weight makes it size to its
        /// content.
        /// </summary>
        private string[] headers = new string[0];
        private float[] weights = new float[0];
        private bool[] right = new bool[0];
        private string showText = "Show all", hideText = "Hide";

        public AttributesCard(Theme t) : base(t) {
            toggle = new FlatButton(t, showText, ButtonKind.Secondary, MoreGlyphs.ChevronDown); toggle.Compact = true;
            toggle.Click += delegate { SetExpanded(!expanded); }; AddButton(toggle);
        }

        public bool Expanded { get { return expanded; } }

        public void SetData(string title, string newSummary, string show, string hide, string[] columnHeaders, float[] columnWeights, bool[] alignRight, IEnumerable<TableRow> list) {
            Title = title; summary = newSummary; showText = show; hideText = hide;
            headers = columnHeaders ?? new string[0];
            // These defaults are sized from headers, so headers must be assigned first. The
            // all-zero weights make every column content-sized, and the all-false flags left-align
            // every column.
            weights = columnWeights ?? new float[headers.Length];
            right = alignRight ?? new bool[headers.Length];
            rows.Clear(); if (list != null) rows.AddRange(list);
            UpdateToggle(); Invalidate();
        }

        public void SetExpanded(bool value) {
            expanded = value; UpdateToggle(); Invalidate();
            // MeasureHeight depends on expanded, so the hosting AppWindow, if there is one,
            // relayouts to give the card its new height.
            var host = FindForm() as AppWindow; if (host != null) host.Relayout();
        }

        private void UpdateToggle() {
            toggle.Glyph = expanded ? MoreGlyphs.ChevronUp : MoreGlyphs.ChevronDown;
            toggle.SetText(expanded ? hideText : showText); LayoutChildren();
        }

        protected override void LayoutChildren() {
            // toggle is unassigned until the constructor body runs, so a layout call made before
            // then is skipped.
            if (toggle == null) return;
            toggle.SetTheme(T);
            toggle.Location = new Point(Width - Pad - toggle.Width, Math.Max(T.S(6), Pad - T.S(8)));
        }

        private int RowHeight { get { return Ui.Measure("Ag", T.Body).Height + T.S(10); } }
        private int HeaderHeight { get { return Ui.Measure("Ag", T.SmallBold).Height + T.S(10); } }

        private int SummaryWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }

        public override int MeasureHeight(int width) {
            int h = Pad + TitleHeight + Ui.WrappedHeight(summary, T.Small, SummaryWidth(width));
            // Mirrors PaintContent: while expanded with rows, it adds an S(14) gap, one header row
            // and one RowHeight per row. For example, a RowHeight of 25 and 10 rows add 250 plus
            // the header and the gap.
            if (expanded && rows.Count > 0) h += T.S(14) + HeaderHeight + rows.Count * RowHeight;
            return h + Pad;
        }

        /// <summary>
        /// Content-sized columns take their widest text plus insets first. Weighted columns then
        /// split what is left, at least S(60), by weight, and if the total overshoots inner every
        /// width is scaled down in proportion. Example: inner 600, weights {0,1,3} and column 0
        /// needing 150 leave a space of 450, which gives 112 and 337 after truncation, a total of
        /// 599.
        /// </summary>
        private int[] ColumnWidths(int inner) {
            int n = headers.Length;
            var width = new int[n];
            int fixedTotal = 0; float total = 0;
            for (int i = 0; i < n; i++) {
                if (weights.Length > i && weights[i] > 0) total += weights[i]; else {
                    int best = Ui.Measure(headers[i], T.SmallBold).Width;
                    foreach (var row in rows) if (row.Cells.Length > i) best = Math.Max(best, Ui.Measure(row.Cells[i], T.Body).Width);
                    width[i] = best + CellInset(i) + T.S(14);
                    fixedTotal += width[i];
                }
            }
            int space = Math.Max(T.S(60), inner - fixedTotal);
            for (int i = 0; i < n; i++) if (weights.Length > i && weights[i] > 0) width[i] = (int)(space * weights[i] / Math.Max(0.01f, total));
            int used = width.Sum();
            // This happens when the S(60) floor or wide content columns exceed inner; for example,
            // used 700 and inner 600 turn a 350 column into 300.
            if (used > inner && used > 0) for (int i = 0; i < n; i++) width[i] = width[i] * inner / used;
            return width;
        }

        /// <summary>
        /// Column 0 reserves S(14) for the tone-dot stripe, and every column adds S(4) of left
        /// padding and an S(10) trailing gap. Sizing and painting both subtract this amount, so the
        /// text width stays consistent between them.
        /// </summary>
        private int CellInset(int column) { return (column == 0 ? T.S(14) : 0) + T.S(4) + T.S(10); }

        protected override void PaintContent(Graphics g) {
            int left = Pad, y = Pad + TitleHeight, inner = Width - Pad * 2;
            int wrap = SummaryWidth(Width), summaryHeight = Ui.WrappedHeight(summary, T.Small, wrap);
            Ui.Wrapped(g, summary, T.Small, Palette.Muted, new Rectangle(left, y, wrap, summaryHeight));
            y += summaryHeight;
            // The same early exit as in MeasureHeight, so the table is neither drawn nor counted
            // while collapsed or empty.
            if (!expanded || rows.Count == 0) return;
            y += T.S(14);
            int[] width = ColumnWidths(inner);
            int stripe = T.S(14), x = left;
            for (int i = 0; i < headers.Length; i++) {
                int cell = width[i], inset = x + (i == 0 ? stripe : 0) + T.S(4), cw = cell - CellInset(i);
                Cell(g, headers[i], T.SmallBold, Palette.Muted, inset, y + T.S(4), cw, i < right.Length && right[i]);
                x += cell;
            }
            y += HeaderHeight;
            // The separator sits on the last pixel row of the header band.
            using (var pen = new Pen(Palette.Border, 1f)) g.DrawLine(pen, left, y - 1, left + inner, y - 1);
            int rowHeight = RowHeight;
            int textHeight = Ui.Measure("Ag", T.Body).Height;
            for (int r = 0; r < rows.Count; r++) {
                var row = rows[r];
                // Odd-indexed rows get a rounded background band to produce the striping.
                if (r % 2 == 1) Ui.Fill(g, Palette.Page, new RectangleF(left, y, inner, rowHeight), T.F(6));
                if (row.Tone == Tone.Warn || row.Tone == Tone.Bad || row.Tone == Tone.Good)
                    Ui.Dot(g, Palette.Of(row.Tone), left + T.F(8), y + rowHeight / 2f, T.F(3.5));
                x = left;
                int textY = y + (rowHeight - textHeight) / 2;
                // Cells past the header count are ignored and missing cells leave blanks, since
                // width has one entry per header.
                for (int c = 0; c < headers.Length && c < row.Cells.Length; c++) {
                    int cell = width[c], inset = x + (c == 0 ? stripe : 0) + T.S(4), cw = cell - CellInset(c);
                    // Warn and Bad tint every column except the first, which stays muted like the
                    // header.
                    Color color = (row.Tone == Tone.Warn || row.Tone == Tone.Bad) && c > 0 ? Palette.Ink(row.Tone) : Palette.Text;
                    Cell(g, row.Cells[c], T.Body, c == 0 ? Palette.Muted : color, inset, textY, cw, c < right.Length && right[c]);
                    x += cell;
                }
                y += rowHeight;
            }
        }

        private static void Cell(Graphics g, string text, Font font, Color color, int left, int y, int width, bool alignRight) {
            if (string.IsNullOrEmpty(text) || width <= 0) return;
            if (alignRight) {
                int w = Ui.Measure(text, font).Width;
                // Right alignment applies only when the text fits; otherwise the call falls
                // through to the left-aligned TextFit within the width.
                if (w <= width) { Ui.TextAt(g, text, font, color, left + width - w, y); return; }
            }
            Ui.TextFit(g, text, font, color, left, y, width);
        }
    }
}
