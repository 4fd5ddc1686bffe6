/*
 * Cards for a card-based layout: a line or bar chart with optional dashed reference lines, a
 * progress card with a spinner or status icon, a tinted notice with an optional button, a
 * heading-and-text card with up to two buttons, and a centred reply message. Every card reports
 * the height it needs for a given width through MeasureHeight and draws itself in PaintContent,
 * and all but the chart place their buttons in LayoutChildren. Each setter stores new state, lays
 * out its buttons where it has any, and calls Invalidate to repaint. The progress and message
 * cards turn a spinner with a 50 ms timer, which runs only while the card is visible and waiting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // One simple, honest chart: a line per named series, or bars. Nothing interactive.
    internal sealed class ChartCard : CardBase
    {
        /// <summary>
        /// Series are kept in caller order; that index sets each bar's offset within its slot and
        /// the order of legend entries.
        /// </summary>
        private readonly List<ChartSeries> series = new List<ChartSeries>();
        private readonly List<ChartLine> lines = new List<ChartLine>();
        /// <summary>
        /// X labels line up with value positions; a label beyond the longest series is never drawn,
        /// because the label loop also stops at count.
        /// </summary>
        private string[] xLabels = new string[0];

        /// <summary>
        /// A new chart starts as a line chart.
        /// </summary>
        public ChartCard(Theme t, string title) : base(t)
        {
            Title = title;
            Kind = ChartKind.Line;
            Span = 6;
        }

        public ChartKind Kind { get; set; }
        public string YUnit { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }
        public string EmptyText { get; set; }
        public string YFormat { get; set; }

        /// <summary>
        /// Replaces all series and labels; null data clears the chart, and the labels are copied
        /// with ToArray, so later edits to the caller's list have no effect.
        /// </summary>
        public void SetData(IEnumerable<ChartSeries> data, IList<string> labels)
        {
            series.Clear();
            if (data != null) series.AddRange(data);
            xLabels = labels == null ? new string[0] : labels.ToArray();
            Invalidate();
        }

        /// <summary>
        /// Reference lines replace any earlier set and, unless YMin or YMax is fixed, widen the
        /// automatic Y range so they stay in view.
        /// </summary>
        public void SetLines(IEnumerable<ChartLine> thresholds)
        {
            lines.Clear();
            if (thresholds != null) lines.AddRange(thresholds);
            Invalidate();
        }

        /// <summary>
        /// A legend strip appears only when there are two or more series.
        /// </summary>
        private bool ShowLegend { get { return series.Count > 1; } }

        public override int MeasureHeight(int width)
        {
            // The plot height is 40% of the width, clamped to S(170)..S(300); at scale 1, width
            // 500 gives 200 and width 1000 is capped at 300.
            int plot = Math.Max(T.S(170), Math.Min(T.S(300), (int)(width * 0.4)));
            return Pad + TitleHeight + plot + (ShowLegend ? T.S(26) : 0) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle area = ContentRect;
            // count is the length of the longest series; x positions are spaced for that many
            // points.
            int count = series.Count == 0 ? 0 : series.Max(s => s.Values.Length);
            // NaN marks a gap and is left out of the range, as is infinity; if every value is NaN,
            // the empty text is shown instead.
            List<double> used = series.SelectMany(s => s.Values)
                .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            if (count == 0 || used.Count == 0)
            {
                Ui.TextCentered(g, EmptyText ?? "No data yet.", T.Body, Palette.Muted,
                    area.Left, area.Top + area.Height / 2 - T.S(10), area.Width);
                return;
            }

            // The automatic lower bound always includes zero so bars grow from a zero baseline; a
            // fixed YMin or YMax is used as given.
            double lo = YMin ?? Math.Min(0, used.Min());
            double hi = YMax ?? used.Max();
            foreach (ChartLine line in lines)
            {
                if (YMax == null) hi = Math.Max(hi, line.Value);
                if (YMin == null) lo = Math.Min(lo, line.Value);
            }
            // Guards a flat range: all-zero data gives lo 0 and hi 0, so hi becomes 1 and yOf
            // never divides by zero.
            if (hi <= lo) hi = lo + 1;
            // The step aims at about four gridlines, and automatic bounds are then pushed outward
            // to multiples of it; if NiceStep returned 2 for a 0..7.3 range, hi would round up to
            // 8.
            double step = Ui.NiceStep((hi - lo) / 4);
            if (YMax == null) hi = Math.Ceiling(hi / step) * step;
            if (YMin == null) lo = Math.Floor(lo / step) * step;

            // Y-axis labels are measured first so the plot gets every remaining pixel.
            string format = YFormat ?? "0.##";
            int legend = ShowLegend ? T.S(26) : 0;
            int leftGutter = 0;
            // The hi + step/2 limit absorbs floating-point drift from repeated addition so the top
            // tick is not lost; this loop walks the same values as the grid loop, so the gutter
            // fits every label drawn there.
            for (double v = lo; v <= hi + step / 2; v += step)
                leftGutter = Math.Max(leftGutter, Ui.Measure(v.ToString(format, CultureInfo.InvariantCulture) + (YUnit ?? ""), T.Small).Width);
            // The bottom gutter holds one line of small text plus S(6) for the x labels.
            int bottomGutter = Ui.Measure("A", T.Small).Height + T.S(6);

            // The plot takes what is left after the gutters and legend, and keeps at least 10 px
            // on each side.
            Rectangle plot = new Rectangle(area.Left + leftGutter + T.S(10), area.Top + T.S(4),
                Math.Max(10, area.Width - leftGutter - T.S(10)),
                Math.Max(10, area.Height - legend - bottomGutter - T.S(4)));

            // Maps lo to the plot bottom and hi to the plot top; series values are clamped before
            // mapping, reference lines are not.
            Func<double, float> yOf = v => plot.Bottom - (float)((v - lo) / (hi - lo) * plot.Height);
            using (Pen grid = new Pen(Palette.Track, 1f))
            {
                for (double v = lo; v <= hi + step / 2; v += step)
                {
                    float y = yOf(v);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string label = v.ToString(format, CultureInfo.InvariantCulture) + (YUnit ?? "");
                    Size size = Ui.Measure(label, T.Small);
                    Ui.TextAt(g, label, T.Small, Palette.Faint, plot.Left - T.S(8) - size.Width, (int)(y - size.Height / 2f));
                }
            }

            // Bars get count equal slots with a bar group centred in each; lines use count - 1
            // intervals so the first and last points touch the edges, and a single point is
            // centred. With a width of 300 and 4 points, lines sit at 0, 100, 200 and 300, while
            // bars are centred at 37.5, 112.5, 187.5 and 262.5.
            float slot = (float)plot.Width / Math.Max(1, Kind == ChartKind.Bars ? count : count - 1);
            Func<int, float> xOf = i => Kind == ChartKind.Bars
                ? plot.Left + slot * i + slot / 2
                : plot.Left + (count <= 1 ? plot.Width / 2f : slot * i);

            if (Kind == ChartKind.Bars)
            {
                // Each bar group fills 70% of its slot and is split evenly among the series; each
                // bar then uses 84% of its share, leaving 8% on either side.
                float width = slot * 0.7f, each = width / Math.Max(1, series.Count);
                for (int s = 0; s < series.Count; s++)
                {
                    ChartSeries one = series[s];
                    for (int i = 0; i < one.Values.Length; i++)
                    {
                        double value = one.Values[i];
                        // A NaN value leaves an empty place; infinite values are clamped to the
                        // axis bounds.
                        if (double.IsNaN(value)) continue;
                        float cx = xOf(i) - width / 2 + each * s;
                        float cy = yOf(Math.Max(lo, Math.Min(hi, value)));
                        // Bars rise or hang from zero, or from lo when the whole range is above
                        // zero; every bar is at least 1 px tall.
                        float baseY = yOf(Math.Max(lo, 0));
                        Ui.Fill(g, one.Color, new RectangleF(cx + each * 0.08f, Math.Min(cy, baseY), each * 0.84f, Math.Max(1f, Math.Abs(baseY - cy))), T.F(3));
                    }
                }
            }
            else
            {
                foreach (ChartSeries one in series)
                {
                    using (Pen pen = new Pen(one.Color, T.F(2.2)) { LineJoin = LineJoin.Round })
                    {
                        List<PointF> run = new List<PointF>();
                        // The loop runs one step past the end so the last run is flushed; a NaN
                        // ends a run, and a run of one point is drawn as a dot.
                        for (int i = 0; i <= one.Values.Length; i++)
                        {
                            bool gap = i == one.Values.Length || double.IsNaN(one.Values[i]);
                            if (!gap) run.Add(new PointF(xOf(i), yOf(Math.Max(lo, Math.Min(hi, one.Values[i])))));
                            if (gap || i == one.Values.Length)
                            {
                                if (run.Count >= 2) g.DrawLines(pen, run.ToArray());
                                else if (run.Count == 1) Ui.Dot(g, one.Color, run[0].X, run[0].Y, T.F(3));
                                run.Clear();
                            }
                        }
                    }
                }
            }

            // Reference lines are drawn over the series, each with its label right-aligned just
            // above it.
            foreach (ChartLine line in lines)
            {
                float y = yOf(line.Value);
                using (Pen pen = new Pen(line.Color, T.F(1.3)) { DashStyle = DashStyle.Dash })
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                if (!string.IsNullOrEmpty(line.Label))
                {
                    Size size = Ui.Measure(line.Label, T.Small);
                    Ui.TextAt(g, line.Label, T.Small, line.Color, plot.Right - size.Width, (int)(y - size.Height - T.F(1)));
                }
            }

            if (xLabels.Length > 0)
            {
                // Only every stride-th label is drawn, so the widest label plus S(10) fits; with a
                // 30 px slot and 70 px needed, stride is 3 and labels 0, 3, 6… appear.
                int needed = xLabels.Max(s => Ui.Measure(s ?? "", T.Small).Width) + T.S(10);
                int stride = Math.Max(1, (int)Math.Ceiling(needed / Math.Max(1f, slot)));
                for (int i = 0; i < xLabels.Length && i < count; i += stride)
                {
                    string label = xLabels[i];
                    if (string.IsNullOrEmpty(label)) continue;
                    Size size = Ui.Measure(label, T.Small);
                    int x = (int)(xOf(i) - size.Width / 2f);
                    // Keeps a centred label from running past the plot's right edge or more than
                    // S(4) left of its left edge.
                    x = Math.Max(plot.Left - T.S(4), Math.Min(plot.Right - size.Width, x));
                    Ui.TextAt(g, label, T.Small, Palette.Faint, x, plot.Bottom + T.S(5));
                }
            }

            if (ShowLegend)
            {
                // The legend fills the reserved strip in one row, left to right, as a swatch then
                // the name; it does not wrap.
                int x = plot.Left, y = area.Bottom - legend + T.S(8);
                foreach (ChartSeries one in series)
                {
                    Ui.Fill(g, one.Color, new RectangleF(x, y + T.F(4), T.F(12), T.F(4)), T.F(2));
                    Ui.TextAt(g, one.Name, T.Small, Palette.Muted, x + T.S(17), y - T.S(1));
                    x += T.S(17) + Ui.Measure(one.Name, T.Small).Width + T.S(18);
                }
            }
        }
    }

    // ---- A step in progress, or one that has just finished -------------------------------
    internal sealed class ProgressCard : CardBase
    {
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private readonly Timer spin;
        private float angle;
        private string status;
        private string detail;
        /// <summary>
        /// A negative fraction means the progress is unknown: a spinner is shown in place of the
        /// status icon and the bar is drawn empty.
        /// </summary>
        private double fraction = -1;
        private Tone tone = Tone.Info;

        public ProgressCard(Theme t, string title) : base(t)
        {
            Title = title;
            // With 18 degrees per 50 ms tick, the spinner makes one full turn per second.
            spin = new Timer { Interval = 50 };
            spin.Tick += delegate { angle = (angle + 18f) % 360f; Invalidate(); };
        }

        public void Set(string newStatus, string newDetail, double newFraction, Tone newTone)
        {
            status = newStatus;
            detail = newDetail;
            fraction = newFraction;
            tone = newTone;
            // The timer runs only while progress is unknown and the card is visible;
            // OnVisibleChanged applies the same rule when visibility changes.
            spin.Enabled = newFraction < 0 && Visible;
            Invalidate();
        }

        /// <summary>
        /// Buttons build up across calls and are not removed by Set; a null onClick makes the
        /// button do nothing.
        /// </summary>
        public FlatButton AddAction(string text, ButtonKind kind, string glyph, Action onClick)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            return b;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            spin.Enabled = fraction < 0 && Visible;
        }

        public override int MeasureHeight(int width)
        {
            // The text column leaves S(44) for the icon, the same offset PaintContent uses.
            int textWidth = Math.Max(10, width - Pad * 2 - T.S(44));
            int h = Pad + TitleHeight + Ui.Measure("Ag", T.BodyBold).Height + T.S(12) + T.S(8);
            if (!string.IsNullOrEmpty(detail)) h += T.S(8) + Ui.WrappedHeight(detail, T.Small, textWidth);
            if (buttons.Count > 0) h += T.S(16) + buttons.Max(b => b.Height);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int x = Pad + T.S(44);
            // Buttons sit in one row from the text column, aligned to the bottom padding by the
            // tallest button.
            int y = Height - Pad - (buttons.Count > 0 ? buttons.Max(b => b.Height) : 0);
            foreach (FlatButton b in buttons) { b.SetTheme(T); b.Location = new Point(x, y); x += b.Width + T.S(8); }
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            RectangleF icon = new RectangleF(r.Left, r.Top + T.F(2), T.F(30), T.F(30));
            if (fraction < 0) Ui.Spinner(g, new RectangleF(icon.X + T.F(3), icon.Y + T.F(3), icon.Width - T.F(6), icon.Height - T.F(6)), angle, Palette.Indigo, T.F(3.5));
            else Ui.StatusIcon(g, tone, icon);

            int tx = r.Left + T.S(44), tw = r.Width - T.S(44);
            int y = r.Top;
            Ui.TextFit(g, status ?? string.Empty, T.BodyBold, Palette.Text, tx, y, tw);
            y += Ui.Measure("Ag", T.BodyBold).Height + T.S(8);

            // A default Tone falls back to the Info colour for the bar.
            Ui.Bar(g, new RectangleF(tx, y, tw, T.F(8)), fraction < 0 ? 0 : fraction, Palette.Of(tone == default(Tone) ? Tone.Info : tone), Palette.Track);
            y += T.S(16);
            if (!string.IsNullOrEmpty(detail))
            {
                int h = Ui.WrappedHeight(detail, T.Small, tw);
                Ui.Wrapped(g, detail, T.Small, Palette.Muted, new Rectangle(tx, y, tw, h));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The spinner timer is disposed along with the card.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }

    // A status colour and a sentence; one may be an action button. Nothing else.
    internal sealed class NoticeCard : CardBase
    {
        private FlatButton button;
        private string text;
        private Action action;
        private Tone tone = Tone.Info;

        public NoticeCard(Theme t) : base(t) { }

        public bool HasContent { get { return !string.IsNullOrEmpty(text); } }

        /// <summary>
        /// Each call removes and disposes the previous button; a new one is made only when both
        /// actionText and onAction are given. The card's fill and border are recoloured from the
        /// tone.
        /// </summary>
        public void Set(Tone newTone, string newText, string actionText, Action onAction)
        {
            tone = newTone;
            text = newText;
            action = onAction;
            Surface = Palette.Soft(tone);
            Edge = Palette.Line(tone);
            if (button != null) { Controls.Remove(button); button.Dispose(); button = null; }
            if (!string.IsNullOrEmpty(actionText) && onAction != null)
            {
                button = new FlatButton(T, actionText, ButtonKind.Secondary);
                button.Compact = true;
                // The handler reads the action field, so a later Set changes what an existing
                // click does.
                button.Click += delegate { if (action != null) action(); };
                AddButton(button);
            }
            LayoutChildren();
            Invalidate();
        }

        private int TextWidth(int width)
        {
            // Text width leaves S(34) for the icon, plus the button width and an S(12) gap when a
            // button is shown, and never drops below S(60).
            return Math.Max(T.S(60), width - Pad * 2 - T.S(34) - (button != null ? button.Width + T.S(12) : 0));
        }

        public override int MeasureHeight(int width)
        {
            int w = TextWidth(width);
            // The text area is at least as tall as the button, or S(22) without one, so the icon
            // fits; S(14) of padding goes above and below.
            int buttons = button != null ? button.Height : T.S(22);
            int textHeight = Math.Max(Ui.WrappedHeight(text, T.Body, w), buttons);
            return T.S(14) * 2 + textHeight;
        }

        protected override void LayoutChildren()
        {
            if (button == null) return;
            button.SetTheme(T);
            button.Compact = true;
            button.BackColor = Surface;
            // The button is right-aligned, vertically centred, and given the card's tinted surface
            // as its background.
            button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.StatusIcon(g, tone, new RectangleF(Pad, T.F(14) + T.F(1), T.F(20), T.F(20)));

            int textWidth = TextWidth(Width);
            int h = Ui.WrappedHeight(text, T.Body, textWidth);
            Ui.Wrapped(g, text, T.Body, Palette.Ink(tone == default(Tone) ? Tone.Info : tone), new Rectangle(Pad + T.S(34), T.S(14) + T.S(1), textWidth, h));
        }
    }

    // A sentence, a headline sized for decisions, and at most two buttons.
    internal sealed class CtaCard : CardBase
    {
        private readonly FlatButton primary;
        private readonly FlatButton secondary;
        private string heading;
        private string text;

        public CtaCard(Theme t) : base(t)
        {
            Accent = Palette.Green;
            // Both buttons are created once and stay hidden until Set gives them text; clicks go
            // through the properties, so the actions can be replaced at any time.
            primary = new FlatButton(t, "Open", ButtonKind.Primary, "\uE774");
            secondary = new FlatButton(t, "More", ButtonKind.Secondary);
            primary.Visible = false;
            secondary.Visible = false;
            AddButton(primary);
            AddButton(secondary);
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        public void Set(string newHeading, string newText, string primaryText, string secondaryText)
        {
            heading = newHeading;
            text = newText;
            // Empty text hides a button but leaves its old label in place.
            primary.Visible = !string.IsNullOrEmpty(primaryText);
            if (!string.IsNullOrEmpty(primaryText)) primary.SetText(primaryText);
            secondary.Visible = !string.IsNullOrEmpty(secondaryText);
            if (!string.IsNullOrEmpty(secondaryText)) secondary.SetText(secondaryText);
            LayoutChildren();
            Invalidate();
        }

        private int ButtonsWidth
        {
            // Sums the visible buttons, adding an S(8) gap only when the secondary button shows.
            get { return (primary.Visible ? primary.Width : 0) + (secondary.Visible ? secondary.Width + T.S(8) : 0); }
        }

        private bool Stacked(int width)
        {
            // The buttons move below the text once the width left for text would fall under
            // S(320); if Pad were 20 and the buttons 200 wide at scale 1, a width of 560 leaves
            // 310 and stacks.
            return width - Pad * 2 - T.S(10) - ButtonsWidth < T.S(320);
        }

        public override int MeasureHeight(int width)
        {
            bool stacked = Stacked(width);
            // Side by side, the text also gives up the buttons' width plus S(18); it never narrows
            // below S(80).
            int textWidth = Math.Max(T.S(80), width - Pad * 2 - T.S(10) - (stacked ? 0 : ButtonsWidth + T.S(18)));
            int body = Ui.Measure("Ag", T.CardTitle).Height + T.S(6) + Ui.WrappedHeight(text, T.Body, textWidth);
            // Stacked adds a button row under the text; otherwise the card is at least as tall as
            // the primary button.
            if (stacked) body += T.S(14) + primary.Height;
            else body = Math.Max(body, primary.Height);
            return Pad * 2 + body;
        }

        protected override void LayoutChildren()
        {
            primary.SetTheme(T);
            secondary.SetTheme(T);
            bool stacked = Stacked(Width);
            // Stacked buttons sit bottom-left under the text; otherwise they are right-aligned and
            // vertically centred, with the secondary to the left of the primary.
            int y = stacked ? Height - Pad - primary.Height : (Height - primary.Height) / 2;
            int x = stacked ? Pad + T.S(10) : Width - Pad - ButtonsWidth;
            if (secondary.Visible && !stacked)
            {
                secondary.Location = new Point(x, y);
                x += secondary.Width + T.S(8);
                primary.Location = new Point(x, y);
            }
            else
            {
                primary.Location = new Point(x, y);
                // When the primary is hidden, the secondary takes its place.
                secondary.Location = new Point(primary.Visible ? x + primary.Width + T.S(8) : x, y);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            bool stacked = Stacked(Width);
            int x = Pad + T.S(10);
            int textWidth = Math.Max(T.S(80), Width - x - Pad - (stacked ? 0 : ButtonsWidth + T.S(18)));
            int top = Pad;
            Ui.TextFit(g, heading, T.CardTitle, Palette.Text, x, top, textWidth);
            top += Ui.Measure("Ag", T.CardTitle).Height + T.S(6);
            int h = Ui.WrappedHeight(text, T.Body, textWidth);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(x, top, textWidth, h));
        }
    }

    // A reply that fills the space: a spinner while waiting, a status glyph when done, a
    // headline and one sentence.
    internal sealed class MessageCard : CardBase
    {
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private readonly Timer spin;
        private float angle;
        private string heading;
        private string body;
        private bool busy;
        private Tone tone = Tone.Info;

        public MessageCard(Theme t) : base(t)
        {
            spin = new Timer { Interval = 50 };
            spin.Tick += delegate { angle = (angle + 18f) % 360f; Invalidate(); };
        }

        public void Set(Tone newTone, string newHeading, string newBody, bool isBusy)
        {
            tone = newTone;
            heading = newHeading;
            body = newBody;
            busy = isBusy;
            // Set removes and disposes every button, so AddAction calls must come after it.
            foreach (FlatButton b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            spin.Enabled = busy && Visible;
            Invalidate();
        }

        public FlatButton AddAction(string text, ButtonKind kind, string glyph, Action onClick)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            return b;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            spin.Enabled = busy && Visible;
        }

        private int TextWidth(int width)
        {
            // The text column is clamped to S(120)..S(560) and centred in the card.
            return Math.Max(T.S(120), Math.Min(T.S(560), width - Pad * 2));
        }

        public override int MeasureHeight(int width)
        {
            int w = TextWidth(width);
            // Height adds up the painted stack: S(36) top margin, S(48) icon, S(18) gap, heading,
            // S(8), body, an optional S(22) gap and button row, then S(36) at the bottom.
            int h = T.S(36) + T.S(48) + T.S(18) + Ui.WrappedHeight(heading, T.CardTitle, w)
                + T.S(8) + Ui.WrappedHeight(body, T.Body, w);
            if (buttons.Count > 0) h += T.S(22) + buttons[0].Height;
            return h + T.S(36);
        }

        protected override void LayoutChildren()
        {
            if (buttons.Count == 0) return;
            foreach (FlatButton b in buttons) b.SetTheme(T);
            // The buttons are centred as one row with S(8) gaps; the row height comes from the
            // first button.
            int total = buttons.Sum(b => b.Width) + T.S(8) * (buttons.Count - 1);
            int x = (Width - total) / 2;
            int y = Height - T.S(36) - buttons[0].Height;
            foreach (FlatButton b in buttons) { b.Location = new Point(x, y); x += b.Width + T.S(8); }
        }

        protected override void PaintContent(Graphics g)
        {
            int w = TextWidth(Width);
            int x = (Width - w) / 2;
            int y = T.S(36);

            RectangleF icon = new RectangleF(Width / 2f - T.F(24), y, T.F(48), T.F(48));
            if (busy) Ui.Spinner(g, new RectangleF(icon.X + T.F(4), icon.Y + T.F(4), icon.Width - T.F(8), icon.Height - T.F(8)), angle, Palette.Indigo, T.F(4.5));
            else Ui.StatusIcon(g, tone, icon);
            y += T.S(48) + T.S(18);

            int h = Ui.WrappedHeight(heading, T.CardTitle, w);
            // Heading and body are centred and wrap within the column at the heights that
            // MeasureHeight counts.
            Ui.Text(g, heading, T.CardTitle, Palette.Text, new Rectangle(x, y, w, h), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            y += h + T.S(8);

            h = Ui.WrappedHeight(body, T.Body, w);
            Ui.Text(g, body, T.Body, Palette.Muted, new Rectangle(x, y, w, h), TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }
}
