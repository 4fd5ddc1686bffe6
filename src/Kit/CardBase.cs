using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // The base of every card: a rounded white surface with a border, an optional accent
    // stripe on the left and an optional title. A card without a title lays out from its
    // own top. The page asks MeasureHeight for a width, then sets the bounds.
    internal abstract class CardBase : Control
    {
        private string title;

        protected CardBase(Theme t)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            T = t;
            Span = 12;
            Surface = Palette.Card;
            Edge = Palette.Border;
            BackColor = Palette.Page;
        }

        public Theme T { get; private set; }

        // The share of a row of 12 this card takes where the page is wide enough.
        public int Span { get; set; }

        public string Title { get { return title; } set { title = value; Invalidate(); } }

        public Color Surface { get; set; }
        public Color Edge { get; set; }
        // Color.Empty draws no stripe.
        public Color Accent { get; set; }

        public int Pad { get { return T.S(20); } }

        public int TitleHeight
        {
            get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.CardTitle).Height + T.S(14); }
        }

        public Rectangle ContentRect
        {
            get
            {
                int top = Pad + TitleHeight;
                return new Rectangle(Pad, top, Math.Max(10, Width - Pad * 2), Math.Max(10, Height - top - Pad));
            }
        }

        public abstract int MeasureHeight(int width);

        protected virtual void LayoutChildren() { }

        protected abstract void PaintContent(Graphics g);

        protected void AddButton(Control b)
        {
            b.BackColor = Surface;
            Controls.Add(b);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            var box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = T.F(10);
            Ui.Fill(g, Surface, box, radius);
            if (!Accent.IsEmpty)
            {
                // Clipped to the card's shape, so the stripe follows the rounded corners.
                using (var clip = Ui.Rounded(box, radius))
                {
                    g.SetClip(clip);
                    using (var b = new SolidBrush(Accent)) g.FillRectangle(b, 0, 0, T.F(5), Height);
                    g.ResetClip();
                }
            }
            Ui.Stroke(g, Edge, 1f, box, radius);
            if (!string.IsNullOrEmpty(title))
                Ui.TextFit(g, title, T.CardTitle, Palette.Text, Pad, Pad, Width - Pad * 2);
            PaintContent(g);
        }
    }
}
