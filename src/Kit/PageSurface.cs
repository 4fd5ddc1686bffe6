/*
 * Two page-level controls. PageSurface paints the page background with an optional centred footer.
 * ScrollHost holds one content control under a vertical scrollbar. The content comes in through
 * SetContent and a width-to-height layout callback through Arrange. Relayout sizes the content and
 * the bar, and every scroll path (bar drag, wheel, ScrollBy, ScrollToTop, ScrollToEnd) moves the
 * content through ApplyOffset by setting its Top to minus the bar value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // A cheap paint surface for the page background and footer. It never
    // takes focus.
    internal sealed class PageSurface : Control
    {
        public PageSurface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // With Selectable off, neither clicks nor tabbing give it focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Palette.Page;
            TabStop = false;
        }

        /// <summary>
        /// The footer is drawn only when both Footer and FooterFont are set; FooterTop is its y
        /// position in client coordinates.
        /// </summary>
        public string Footer { get; set; }
        public Font FooterFont { get; set; }
        public int FooterTop { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (!string.IsNullOrEmpty(Footer) && FooterFont != null)
            {
                Size ts = Ui.Measure(Footer, FooterFont);
                // The centred x is clamped at 0, so a footer wider than the control starts at the
                // left edge, and TextFit is given the full Width as its room.
                Ui.TextFit(e.Graphics, Footer, FooterFont, Palette.Faint,
                           Math.Max(0, (Width - ts.Width) / 2), FooterTop, Width);
            }
        }
    }

    // Vertical scrolling for the page body: content is laid out at the full
    // width and measured first; if it does not fit, the scrollbar appears and
    // the content is laid out one bar narrower.
    internal sealed class ScrollHost : Control
    {
        private readonly VScrollBar bar;
        private Control content;
        private Theme theme;
        /// <summary>
        /// A re-entry guard. SetBounds calls made inside Relayout can raise resizes that call
        /// Relayout again, and those nested calls return at once.
        /// </summary>
        private bool arranging;

        public ScrollHost(Theme theme)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            this.theme = theme;
            BackColor = Palette.Page;
            bar = new VScrollBar();
            bar.Visible = false;
            bar.TabStop = false;
            // Dragging the bar moves the content straight away.
            bar.Scroll += delegate { ApplyOffset(); };
            Controls.Add(bar);
        }

        // The page gives this the content and a function arranging it for a width.
        public Func<int, int> Arrange { get; set; }

        public void SetContent(Control c)
        {
            content = c;
            Controls.Add(c);
            // Keeps the bar above the content in z-order, since the later-added content would
            // otherwise cover it.
            bar.BringToFront();
        }
        public void SetTheme(Theme t) { theme = t; Relayout(); }

        public void Relayout()
        {
            if (content == null || Arrange == null || arranging) return;
            arranging = true;
            try
            {
                int width = ClientSize.Width;
                int height = ClientSize.Height;
                // This return is inside the try, so arranging is still reset; a zero-size client,
                // such as a minimised window, lays nothing out.
                if (width <= 0 || height <= 0) return;
                int needed = Arrange(width);
                if (needed > height)
                {
                    int barWidth = Native.ScrollBarWidth(theme.Dpi);
                    needed = Arrange(width - barWidth);
                    bar.SetBounds(width - barWidth, 0, barWidth, height);
                    bar.Minimum = 0;
                    // Maximum = needed-1 with LargeChange = height makes the reachable top value
                    // needed-height. For example, needed 1000 and height 400 give Maximum 999 and
                    // MaxValue 600.
                    bar.Maximum = Math.Max(0, needed - 1);
                    bar.LargeChange = Math.Max(1, height);
                    bar.SmallChange = Math.Max(1, theme.S(48));
                    // Clamps the value when the content has become shorter than the old scroll
                    // position.
                    if (bar.Value > MaxValue) bar.Value = MaxValue;
                    bar.Visible = true;
                    // The content gets its full needed height and is shifted up by the current
                    // value.
                    content.SetBounds(0, -bar.Value, width - barWidth, needed);
                }
                else
                {
                    bar.Visible = false;
                    // Resetting to 0 makes a bar that reappears later start at the top.
                    bar.Value = 0;
                    content.SetBounds(0, 0, width, height);
                }
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// The highest value a user can reach on a WinForms scrollbar is Maximum-LargeChange+1,
        /// never below 0.
        /// </summary>
        private int MaxValue { get { return Math.Max(0, bar.Maximum - bar.LargeChange + 1); } }

        public void ScrollBy(int delta)
        {
            if (!bar.Visible) return;
            // Clamped at both ends, so an oversized delta stops at the top or the bottom.
            bar.Value = Math.Max(0, Math.Min(MaxValue, bar.Value + delta));
            ApplyOffset();
        }
        public void ScrollToTop()
        {
            if (!bar.Visible) return;
            bar.Value = 0;
            ApplyOffset();
        }
        public void ScrollToEnd()
        {
            if (!bar.Visible) return;
            bar.Value = MaxValue;
            ApplyOffset();
        }

        /// <summary>
        /// A page step that keeps S(40) of the previous view visible, and never less than 1.
        /// </summary>
        public int PageSize { get { return Math.Max(1, ClientSize.Height - theme.S(40)); } }

        private void ApplyOffset()
        {
            // Skips unchanged offsets; Update repaints at once so the content keeps up while the
            // bar is dragged.
            if (content != null && content.Top != -bar.Value)
            {
                content.Top = -bar.Value;
                content.Update();
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        // The wheel scrolls the page in small steps, by the system's line count.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int lines = SystemInformation.MouseWheelScrollLines > 0 ? SystemInformation.MouseWheelScrollLines : 3;
            // Delta is 120 per wheel notch and negative when rolling down. One notch down with 3
            // lines at 96 dpi gives 120*3*18/120 = 54 pixels of downward scroll.
            ScrollBy(-e.Delta * lines * theme.S(18) / 120);
            HandledMouseEventArgs h = e as HandledMouseEventArgs;
            // Marking the event handled keeps the wheel from also reaching the parent.
            if (h != null) h.Handled = true;
            base.OnMouseWheel(e);
        }

        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(BackColor); }
    }
}
