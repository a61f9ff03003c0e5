using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit {
    /// <summary>
    /// Two columns: muted keys and wrapped values. Neutral values use Text, other tones their
    /// Ink color.
    /// </summary>
    internal sealed class KeyValueCard : CardBase {
        private sealed class Row { public string Key, Value; public Tone Tone; }

        private readonly List<Row> rows = new List<Row>();

        public KeyValueCard(Theme t, string title) : base(t) { Title = title; }

        public void Clear() { rows.Clear(); Invalidate(); }

        public void Add(string key, string value, Tone tone = Tone.Neutral) {
            rows.Add(new Row { Key = key, Value = value, Tone = tone });
            Invalidate();
        }

        /// <summary>
        /// The widest key plus S(16), but at most 40% of the inner width so values keep room;
        /// longer keys are cut with an ellipsis.
        /// </summary>
        private int KeyWidth(int width) {
            int widest = rows.Count == 0 ? 0 : rows.Max(r => Ui.Measure(r.Key, T.Body).Width);
            return Math.Min(widest + T.S(16), (width - Pad * 2) * 2 / 5);
        }

        private int ValueWidth(int width) { return Math.Max(T.S(60), width - Pad * 2 - KeyWidth(width)); }
        private int RowGap { get { return T.S(10); } }

        private int RowHeight(Row row, int valueWidth) {
            return Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(row.Value, T.Body, valueWidth));
        }

        public override int MeasureHeight(int width) {
            int vw = ValueWidth(width), h = Pad + TitleHeight;
            foreach (var row in rows) h += RowHeight(row, vw) + RowGap;
            return h - (rows.Count > 0 ? RowGap : 0) + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int kw = KeyWidth(Width), vw = ValueWidth(Width), y = Pad + TitleHeight;
            foreach (var row in rows) {
                int h = RowHeight(row, vw);
                Ui.TextFit(g, row.Key, T.Body, Palette.Muted, Pad, y, kw - T.S(16));
                Ui.Wrapped(g, row.Value, T.Body, Palette.Ink(row.Tone), new Rectangle(Pad + kw, y, vw, h));
                y += h + RowGap;
            }
        }
    }
}
