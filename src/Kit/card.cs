/*
 * Three dashboard cards built on CardBase, each reporting the height it needs for a given width in
 * MeasureHeight and drawing itself in PaintContent. Both methods repeat the same size arithmetic,
 * so the measured height matches what is painted. ScoreCard draws a ring filled to a 0–100 score,
 * with a number, a verdict and a caption. KeyValueCard lays out label/value rows in one or two
 * columns. ItemsCard lists Item records with an icon or spinner, chips, detail and an optional
 * button per row. Mutators store state and call Invalidate, and ItemsCard also rebuilds its
 * buttons and starts or stops its spinner timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // A gauge card: a score ring with a verdict and an optional caption.
    internal sealed class ScoreCard : CardBase
    {
        public ScoreCard(Theme t, string title) : base(t) { Title = title; Span = 3; }

        private double? score;
        private string valueText;
        private string verdict;
        private string caption;
        private Tone tone;

        /// <summary>
        /// Replaces all five display values together. When text is non-null it is printed instead
        /// of the rounded score, and a null score draws an empty ring. Only a repaint is requested,
        /// so a changed caption affects height only when the owner calls MeasureHeight again.
        /// </summary>
        public void Set(double? newScore, string text, string newVerdict, Tone newTone, string newCaption)
        {
            score = newScore;
            valueText = text;
            verdict = newVerdict;
            tone = newTone;
            caption = newCaption;
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            // Inner width is floored at 10, so a very narrow card never yields a negative width.
            // The ring block is 0.86 of the capped diameter, the same factor PaintContent uses to
            // place the caption. For example, with a diameter of 196 the caption starts 168 plus
            // T.S(6) below the content top.
            int inner = Math.Max(10, width - Pad * 2);
            float size = Math.Min(inner, T.F(196));
            int height = Pad + TitleHeight + (int)(size * 0.86f) + T.S(6);
            if (!string.IsNullOrEmpty(caption))
                height += T.S(6) + Ui.WrappedHeight(caption, T.Small, inner);
            // The result is floored at T.S(240), so a card without a caption still reserves that
            // much height.
            return Math.Max(T.S(240), height + Pad);
        }

        protected override void PaintContent(Graphics g)
        {
            var r = ContentRect;
            float thick = T.F(15);
            float size = Math.Min(r.Width, T.F(196));
            float cx = r.Left + r.Width / 2f;
            // The ring is inset by half the stroke on every side, so the thick pen stays inside
            // the size-by-size square, which is centred on cx and top-aligned to the content.
            RectangleF ring = new RectangleF(cx - size / 2 + thick / 2, r.Top + thick / 2, size - thick, size - thick);
            // A Neutral tone is drawn in the Info colour, so the ring and verdict always get an
            // accent colour.
            Color color = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);

            // The fill fraction is score / 100, so 73 fills 0.73 of the ring and a null score
            // fills nothing.
            Ui.Ring(g, ring, (score ?? 0) / 100.0, color, thick);

            float centerY = ring.Top + ring.Height / 2f;
            // Math.Round rounds halves to even, so 72.5 prints as "72" and 73.5 as "74". The
            // invariant culture fixes the digits regardless of locale, and a null score without
            // text prints "n/a".
            string num = valueText ?? (score == null ? "n/a" : Math.Round(score.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            var nb = Ui.Measure(num, T.Huge);
            // The number is centred on the ring centre and lifted by T.F(10) to leave room for the
            // verdict beneath it.
            Ui.TextAt(g, num, T.Huge, Palette.Text, (int)(cx - nb.Width / 2f), (int)(centerY - nb.Height / 2f - T.F(10)));
            if (!string.IsNullOrEmpty(verdict))
            {
                var vb = Ui.Measure(verdict, T.BodyBold);
                // The left edge is clamped to r.Left, so a verdict wider than the card starts at
                // the edge and TextFit bounds it to the content width.
                Ui.TextFit(g, verdict, T.BodyBold, color, (int)Math.Max(r.Left, cx - vb.Width / 2f), (int)(centerY + nb.Height / 2f - T.F(8)), r.Width);
            }

            if (!string.IsNullOrEmpty(caption))
            {
                // The caption is placed with the same 0.86 factor and T.S(6) gap that
                // MeasureHeight reserved for it.
                int y = (int)(r.Top + size * 0.86f) + T.S(6);
                int h = Ui.WrappedHeight(caption, T.Small, r.Width);
                Ui.Text(g, caption, T.Small, Palette.Muted, new Rectangle(r.Left, y, r.Width, h),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
        }
    }

    // A key/value card: label/value rows, laid out in two columns once the card is roomy.
    internal sealed class KvRow
    {
        /// <summary>
        /// A plain holder for one row. KeyValueCard substitutes a dash for an empty value before
        /// constructing it.
        /// </summary>
        public KvRow(string label, string value, Tone tone) { Label = label; Value = value; Tone = tone; }
        public string Label { get; set; }
        public string Value { get; set; }
        public Tone Tone { get; set; }
    }

    internal sealed class KeyValueCard : CardBase
    {
        private readonly List<KvRow> rows = new List<KvRow>();

        public KeyValueCard(Theme t, string title) : base(t) { Title = title; AllowTwoColumns = true; }

        // Off for a tile that must read top to bottom even in a wide window.
        public bool AllowTwoColumns { get; set; }

        public void Clear() { rows.Clear(); Invalidate(); }
        public void Add(string label, string value) { Add(label, value, Tone.Neutral); }
        public void Add(string label, string value, Tone tone)
        {
            // A null or empty value becomes "—", so every row shows something in the value column.
            rows.Add(new KvRow(label, string.IsNullOrEmpty(value) ? "—" : value, tone));
            Invalidate();
        }
        /// <summary>
        /// This exposes the live list. Edits made through it do not call Invalidate, so the owner
        /// must trigger a repaint itself.
        /// </summary>
        public IList<KvRow> Rows { get { return rows; } }

        // Two columns once the card is roomy, a few rows, and each column would still read well.
        private int Columns(int inner)
        {
            // For example, four rows with an inner width of at least T.S(640) give two columns,
            // while three rows always stay in one.
            if (!AllowTwoColumns || rows.Count <= 3 || inner < T.S(640)) return 1;
            return 2;
        }

        private int LabelWidth(int colW)
        {
            int widest = 0;
            foreach (var row in rows) widest = Math.Max(widest, Ui.Measure(row.Label, T.Body).Width);
            // The label column is sized to the widest label of all rows plus T.S(16), capped at
            // 45% of the column width, and both columns share it. With colW 300 and a widest label
            // of 200, the result is min(216, 135) = 135, and longer labels wrap.
            return Math.Min(widest + T.S(16), (int)(colW * 0.45));
        }

        private int RowHeight(KvRow r, int colW, int lw)
        {
            // The label wraps at lw minus T.S(12), slightly narrower than the lw minus T.S(10) it
            // is painted in. The row takes the taller of label and value plus T.S(10) spacing.
            int lh = Ui.WrappedHeight(r.Label, T.Body, lw - T.S(12));
            int vh = Ui.WrappedHeight(r.Value, T.BodyBold, colW - lw);
            return Math.Max(lh, vh) + T.S(10);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int cols = Columns(inner);
            int gap = T.S(28);
            // Two columns at an inner width of 700 with a gap of 28 give (700 - 28) / 2 = 336 per
            // column.
            int colW = (inner - gap * (cols - 1)) / cols;
            int lw = LabelWidth(colW);
            // Ceiling division fills columns top to bottom: five rows in two columns give perCol
            // 3, so rows 0–2 go left and rows 3–4 go right.
            int perCol = (rows.Count + cols - 1) / Math.Max(1, cols);
            int tall = 0;
            for (int c = 0; c < cols; c++)
            {
                int h = 0;
                for (int i = c * perCol; i < Math.Min(rows.Count, (c + 1) * perCol); i++) h += RowHeight(rows[i], colW, lw);
                tall = Math.Max(tall, h);
            }
            // The tallest column sets the height, with at least T.S(20) so an empty card keeps
            // some body. T.S(6) is taken back because each row already ends with its own spacing.
            return Pad + TitleHeight + Math.Max(tall, T.S(20)) + Pad - T.S(6);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            // This repeats MeasureHeight's column, label-width and split arithmetic on
            // ContentRect.Width. Any change has to be made in both places, or rows will overflow
            // or leave gaps.
            int cols = Columns(r.Width);
            int gap = T.S(28);
            int colW = (r.Width - gap * (cols - 1)) / cols;
            int lw = LabelWidth(colW);
            int perCol = (rows.Count + cols - 1) / Math.Max(1, cols);

            for (int c = 0; c < cols; c++)
            {
                int x = r.Left + c * (colW + gap);
                int y = r.Top;
                for (int i = c * perCol; i < Math.Min(rows.Count, (c + 1) * perCol); i++)
                {
                    var row = rows[i];
                    int h = RowHeight(row, colW, lw);
                    Ui.Wrapped(g, row.Label, T.Body, Palette.Muted, new Rectangle(x, y, lw - T.S(10), h));
                    Color vc = row.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(row.Tone);
                    // A toned row gets its value in the tone's ink colour plus a small dot at the
                    // right end of the label column.
                    if (row.Tone != Tone.Neutral) Ui.Dot(g, Palette.Of(row.Tone), x + lw - T.F(6), y + T.F(9), T.F(3.5));
                    Ui.Wrapped(g, row.Value, T.BodyBold, vc, new Rectangle(x + lw, y, colW - lw, h));
                    y += h;
                }
            }
        }
    }

    // A record: a glyph, a title, detail underneath, an optional right-hand value and an optional action.
    internal sealed class Item
    {
        /// <summary>
        /// Chips starts as an empty list, so Chip and the painting and measuring code can iterate
        /// it without a null check.
        /// </summary>
        public Item() { Chips = new List<KeyValuePair<string, Tone>>(); }
        public Item(Tone tone, string title, string detail) : this() { Tone = tone; Title = title; Detail = detail; }

        public Tone Tone { get; set; }
        // When Glyph is set the row draws the glyph in place of the tone dot, in the colour the tone carries.
        public string Glyph { get; set; }
        // True while this record is still being measured. The card draws a spinner in the slot a finished record fills with a tone.
        public bool Running { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// When set, the right-hand value is printed in the plain text colour whatever the tone is.
        /// </summary>
        public bool PlainValue { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; private set; }
        public string ActionText { get; set; }
        public string ActionGlyph { get; set; }
        public ButtonKind ActionKind { get; set; }
        public Action Action { get; set; }

        /// <summary>
        /// Chip and WithAction return the same Item so calls can chain. WithAction always sets the
        /// Secondary button kind.
        /// </summary>
        public Item Chip(string text, Tone tone) { Chips.Add(new KeyValuePair<string, Tone>(text, tone)); return this; }
        public Item WithAction(string text, string glyph, Action action) { ActionText = text; ActionGlyph = glyph; Action = action; ActionKind = ButtonKind.Secondary; return this; }
    }

    internal sealed class ItemsCard : CardBase
    {
        /// <summary>
        /// Every 50 ms the spinner angle advances 18°, a full turn each 20 ticks, or one second.
        /// SetItems and ItemsChanged enable the timer only while some item is Running.
        /// </summary>
        public ItemsCard(Theme t, string title) : base(t) { Title = title; spin = new Timer { Interval = 50 }; spin.Tick += (s, e) => { angle = (angle + 18f) % 360f; Invalidate(); }; }

        private readonly List<Item> items = new List<Item>();
        public string EmptyText { get; set; }

        // One slot per item: a button where the item carries an action, null otherwise.
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public IList<Item> Items { get { return items; } }
        /// <summary>
        /// The given sequence is copied into the card's own list, and null means empty. Buttons are
        /// then rebuilt so they line up with the new items.
        /// </summary>
        public void SetItems(IEnumerable<Item> list)
        {
            items.Clear();
            if (list != null) items.AddRange(list);
            RebuildButtons();
            spin.Enabled = items.Any(i => i.Running);
            Invalidate();
        }

        // Call after the items have been changed in place.
        public void ItemsChanged()
        {
            RebuildButtons();
            spin.Enabled = items.Any(i => i.Running);
            Invalidate();
        }

        private void RebuildButtons()
        {
            // Old buttons are removed from Controls and disposed before new ones are created, and
            // null slots are skipped.
            foreach (var b in buttons) if (b != null) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            foreach (var it in items)
            {
                // A button needs both text and an action. The null placeholder keeps buttons[i]
                // aligned with items[i], which RightReserve, RowHeight, LayoutChildren and
                // PaintContent all index by.
                if (string.IsNullOrEmpty(it.ActionText) || it.Action == null) { buttons.Add(null); continue; }
                var b = new FlatButton(T, it.ActionText, it.ActionKind, it.ActionGlyph);
                b.Compact = true;
                var captured = it;
                // Action is read at click time, so assigning a new Action to the item later takes
                // effect without a rebuild.
                b.Click += (s, e) => { if (captured.Action != null) captured.Action(); };
                AddButton(b);
                buttons.Add(b);
            }
            // The new buttons are positioned at once rather than waiting for the next layout pass.
            LayoutChildren();
        }

        // The glyph/dot occupying the left, and the right-hand reserve so title and detail wrap clear of the action button instead of printing themselves underneath it.
        private int IconSize { get { return T.S(26); } }
        private int TextLeft { get { return Pad + IconSize + T.S(14); } }
        private int RightReserve(int i)
        {
            int reserve = 0;
            // The reserve is the button width plus T.S(12), plus the value's width plus T.S(12). A
            // 90-wide button and a 40-wide value reserve 154 when T.S(12) is 12.
            if (i < buttons.Count && buttons[i] != null) reserve += buttons[i].Width + T.S(12);
            var it = items[i];
            if (!string.IsNullOrEmpty(it.Value)) reserve += Ui.Measure(it.Value, T.BodyBold).Width + T.S(12);
            return reserve;
        }

        private int ChipLineGap { get { return T.S(5); } }
        private int ChipLines(Item it, int textW)
        {
            // This mirrors the chip wrapping in PaintContent. A chip moves to a new line only when
            // it is not first on its line and would overflow, so an oversized chip keeps its own
            // line. For example, with textW 200 and chips 120 and 100 wide, the second chip starts
            // at 126, 226 exceeds 200, and the result is two lines.
            int lines = 1, x = 0;
            foreach (var c in it.Chips)
            {
                int w = Ui.ChipWidth(T, c.Key);
                if (x > 0 && x + w > textW) { lines++; x = 0; }
                x += w + T.S(6);
            }
            return lines;
        }

        private int RowHeight(int i, int width)
        {
            var it = items[i];
            // The text width is floored at T.S(80), so title and detail keep some room even when
            // the right-hand reserve eats most of the row.
            int textW = Math.Max(T.S(80), width - TextLeft - Pad - RightReserve(i));
            // One title line is measured from the sample "Ag", covering ascenders and descenders.
            // The title is drawn on a single line with TextFit.
            int h = Ui.Measure("Ag", T.BodyBold).Height;
            if (it.Chips.Count > 0) { int n = ChipLines(it, textW); h += T.S(6) + n * Ui.ChipHeight(T) + (n - 1) * ChipLineGap; }
            if (!string.IsNullOrEmpty(it.Detail)) h += T.S(3) + Ui.WrappedHeight(it.Detail, T.Small, textW);
            int aw = i < buttons.Count && buttons[i] != null ? buttons[i].Height : 0;
            // The row is the tallest of the text block, the icon and the button, plus T.S(22). The
            // separator sits T.S(11) above the next row, in the middle of that spacing.
            return Math.Max(Math.Max(h, IconSize), aw) + T.S(22);
        }

        public override int MeasureHeight(int width)
        {
            int y = Pad + TitleHeight;
            // An empty list reserves one line for EmptyText.
            if (items.Count == 0) return y + T.S(36) + Pad;
            for (int i = 0; i < items.Count; i++) y += RowHeight(i, width);
            // T.S(16) is trimmed because no separator or following row comes after the last one.
            return y + Pad - T.S(16);
        }

        protected override void LayoutChildren()
        {
            int y = Pad + TitleHeight;
            // The loop is bounded by both lists, so a layout pass while they differ in length
            // reads no missing slot.
            for (int i = 0; i < items.Count && i < buttons.Count; i++)
            {
                int rh = RowHeight(i, Width);
                var b = buttons[i];
                if (b != null)
                {
                    // Theme and compact mode are reapplied on every pass. The button is
                    // right-aligned at Pad and set T.S(4) below the row top.
                    b.SetTheme(T);
                    b.Compact = true;
                    b.Location = new Point(Width - Pad - b.Width, y + T.S(4));
                }
                y += rh;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight;
            if (items.Count == 0)
            {
                Ui.TextFit(g, EmptyText ?? "Nothing to show yet.", T.Body, Palette.Muted, Pad, y + T.S(6), Width - Pad * 2);
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                int rh = RowHeight(i, Width);
                // Computed exactly as in RowHeight, so the text wraps to the height that was
                // measured.
                int textW = Math.Max(T.S(80), Width - TextLeft - Pad - RightReserve(i));

                // A running item shows a spinner; otherwise a glyph, when the item carries one, replaces the bare status dot.
                var dotBounds = new RectangleF(Pad, y + T.F(2), IconSize, IconSize);
                if (it.Running)
                {
                    float pad = T.F(3);
                    // The spinner is inset by T.F(3) on each side and drawn with a stroke of the
                    // same width, at the angle the timer advances.
                    Ui.Spinner(g, new RectangleF(dotBounds.X + pad, dotBounds.Y + pad, dotBounds.Width - pad * 2, dotBounds.Height - pad * 2), angle, Palette.Indigo, pad);
                }
                else if (!string.IsNullOrEmpty(it.Glyph) && T.Icons != null)
                {
                    // A glyph needs the Icons font; without it the row falls back to StatusIcon.
                    // The glyph sits on a soft disc of the tone colour, with Neutral shown as
                    // Info.
                    Ui.Dot(g, Palette.Soft(it.Tone == Tone.Neutral ? Tone.Info : it.Tone), dotBounds.X + dotBounds.Width / 2, dotBounds.Y + dotBounds.Height / 2, dotBounds.Width / 2);
                    var gs = Ui.Measure(it.Glyph, T.Icons);
                    Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone == Tone.Neutral ? Tone.Info : it.Tone), (int)(dotBounds.X + (dotBounds.Width - gs.Width) / 2f), (int)(dotBounds.Y + (dotBounds.Height - gs.Height) / 2f + T.F(1)));
                }
                else Ui.StatusIcon(g, it.Tone, dotBounds);

                int x = TextLeft;
                int yt = y + T.S(3);
                Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, x, yt, textW);
                if (!string.IsNullOrEmpty(it.Value))
                {
                    var vs = Ui.Measure(it.Value, T.BodyBold);
                    // The value is right-aligned against the button's left edge, using the same
                    // T.S(12) gap that RightReserve counts.
                    int rightEdge = Width - Pad - (i < buttons.Count && buttons[i] != null ? buttons[i].Width + T.S(12) : 0);
                    // Info is treated like Neutral here, so an Info row prints its value in the
                    // plain text colour even though its glyph uses Info ink.
                    bool neutral = it.PlainValue || it.Tone == Tone.Neutral || it.Tone == Tone.Info;
                    Ui.TextAt(g, it.Value, T.BodyBold, neutral ? Palette.Text : Palette.Ink(it.Tone), rightEdge - vs.Width, yt);
                }
                yt += Ui.Measure("Ag", T.BodyBold).Height;
                if (it.Chips.Count > 0)
                {
                    yt += T.S(6);
                    int cx = x;
                    foreach (var c in it.Chips)
                    {
                        int w = Ui.ChipWidth(T, c.Key);
                        // This wrap test matches ChipLines, offset by x. Both must stay in step,
                        // or chips will spill past the measured row height.
                        if (cx > x && cx + w > x + textW) { cx = x; yt += Ui.ChipHeight(T) + ChipLineGap; }
                        cx += Ui.Chip(g, T, c.Key, c.Value, cx, yt) + T.S(6);
                    }
                    yt += Ui.ChipHeight(T);
                }
                if (!string.IsNullOrEmpty(it.Detail))
                {
                    yt += T.S(3);
                    int dh = Ui.WrappedHeight(it.Detail, T.Small, textW);
                    Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted, new Rectangle(x, yt, textW, dh));
                }

                y += rh;
                // The separator is drawn only between rows, T.S(11) above the next row's top.
                if (i < items.Count - 1) using (var pen = new Pen(Palette.Track, 1f)) g.DrawLine(pen, TextLeft, y - T.S(11), Width - Pad, y - T.S(11));
            }
        }

        private readonly Timer spin;
        private float angle;

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on a managed dispose, before the base class releases the
            // control.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }
}
