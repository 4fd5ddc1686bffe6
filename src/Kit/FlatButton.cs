/*
 * An owner-drawn, focusable button in three looks (Primary, Secondary and Link) that sizes itself
 * from its text, its optional icon glyph and its Theme. Each setter that changes the look
 * recomputes Size through PreferredButtonSize and then invalidates. The mouse, focus and enabled
 * handlers set the hover and pressed flags and repaint, and OnPaint reads those flags to choose
 * the fill, border and text colours. Enter and Space are let through by IsInputKey and turned into
 * OnClick by OnKeyDown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // An owner-drawn button: WinForms' own painting brings a 3D border with it.
    // Inputs stay off WM_LBUTTONDBLCLK so a fast user still gets two Click
    // events instead of one double-click message.
    internal sealed class FlatButton : Control
    {
        /// <summary>
        /// Supplies the scale helpers and fonts for both sizing and painting; SetTheme replaces it
        /// and resizes.
        /// </summary>
        private Theme theme;
        /// <summary>
        /// Paint-only state; OnPaint reads it and the mouse handlers write it.
        /// </summary>
        private bool hover;
        private bool pressed;
        private ButtonKind kind;
        /// <summary>
        /// Text drawn in the theme's icon font; it is ignored whenever HasGlyph is false.
        /// </summary>
        private string glyph;
        /// <summary>
        /// Chooses a base height of 30 instead of 36 and less horizontal padding for non-Link
        /// kinds.
        /// </summary>
        private bool compact;

        /// <summary>
        /// Passes a null glyph, so the button draws no icon.
        /// </summary>
        public FlatButton(Theme theme, string text, ButtonKind kind) : this(theme, text, kind, null) { }

        public FlatButton(Theme theme, string text, ButtonKind kind, string glyph)
        {
            // All drawing happens in OnPaint with double buffering. ResizeRedraw repaints after a
            // resize because the content is centred. Selectable lets the button take focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Two fast clicks raise two Click events rather than a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            this.theme = theme;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            Cursor = Cursors.Hand;
            TabStop = true;
            // The Kind setter repeats this, so the role always follows the current kind.
            AccessibleRole = kind == ButtonKind.Link ? AccessibleRole.Link : AccessibleRole.PushButton;
            AccessibleName = text;
            BackColor = Palette.Card;
            // Calls theme.S, so a null theme throws here.
            Size = PreferredButtonSize();
        }

        public bool Compact
        {
            get { return compact; }
            // Compact changes both the height and the padding, so the size is recomputed.
            set { compact = value; Size = PreferredButtonSize(); Invalidate(); }
        }

        public ButtonKind Kind
        {
            get { return kind; }
            set
            {
                kind = value;
                AccessibleRole = kind == ButtonKind.Link ? AccessibleRole.Link : AccessibleRole.PushButton;
                Size = PreferredButtonSize();
                Invalidate();
            }
        }
        public string Glyph { get { return glyph; } set { glyph = value; Size = PreferredButtonSize(); Invalidate(); } }

        public void SetTheme(Theme t) { theme = t; Size = PreferredButtonSize(); Invalidate(); }
        /// <summary>
        /// Keeps AccessibleName and the size in step with the text; assigning Text directly skips
        /// both.
        /// </summary>
        public void SetText(string text) { Text = text; AccessibleName = text; Size = PreferredButtonSize(); Invalidate(); }

        /// <summary>
        /// At 96 dpi, a non-compact Secondary button gives h=36 and pad=15. Text measuring 60 gives
        /// w=90, and a 16-wide glyph adds 16+7 for 113×36. Empty text returns an h×h square, so an
        /// icon-only button is square.
        /// </summary>
        public Size PreferredButtonSize()
        {
            int h = theme.S(compact ? 30 : 36);
            int pad = kind == ButtonKind.Link ? theme.S(6) : theme.S(compact ? 12 : 15);
            if (string.IsNullOrEmpty(Text)) return new Size(h, h);
            int w = Ui.Measure(Text, theme.Button).Width + pad * 2;
            if (HasGlyph) w += Ui.Measure(glyph, theme.Icons).Width + theme.S(7);
            return new Size(w, h);
        }

        /// <summary>
        /// With no icon font installed, the glyph is left out of both the size and the painting.
        /// </summary>
        private bool HasGlyph { get { return !string.IsNullOrEmpty(glyph) && theme.Icons != null; } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so a press dragged off the button is not left drawn as
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button shows the pressed look, while a release of any button clears
            // it.
            if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// The focus changes repaint so the dotted focus ring appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                // Returning true lets Enter and Space reach OnKeyDown as input instead of being
                // taken as dialog keys.
                case Keys.Enter: case Keys.Space: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The click fires on key down, so the key repeat of a held key raises repeated clicks.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to BackColor fills the area outside the rounded corners.
            g.Clear(BackColor);
            Ui.Smooth(g);
            // Half-pixel inset: all four edges land on pixel centres instead of
            // bleeding into a faint outer border.
            var pill = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // A fixed corner radius, scaled to the monitor.
            float radius = theme.F(8);
            Color textColor;
            switch (kind)
            {
                case ButtonKind.Primary:
                    // Pressed and hover share the dark green, a disabled button turns Faint, and
                    // the text stays white in every state.
                    Ui.Fill(g, !Enabled ? Palette.Faint : (pressed || hover ? Palette.GreenDark : Palette.Green), pill, radius);
                    textColor = Color.White;
                    break;
                case ButtonKind.Secondary:
                    // For Secondary, disabled wins first, then pressed beats hover; the border
                    // darkens only on an enabled hover.
                    Ui.Fill(g, !Enabled ? Palette.GreySoft : (pressed ? Palette.Track : (hover ? Palette.Hover : Palette.Card)), pill, radius);
                    Ui.Stroke(g, (hover && Enabled) ? Palette.Faint : Palette.Border, 1f, pill, radius);
                    textColor = Enabled ? Palette.Text : Palette.Faint;
                    break;
                default: // Link
                    // A Link button paints no background unless it is hovered and enabled.
                    if (hover && Enabled) Ui.Fill(g, Palette.IndigoSoft, pill, radius);
                    textColor = Enabled ? Palette.Indigo : Palette.Faint;
                    break;
            }

            bool hasText = !string.IsNullOrEmpty(Text);
            Size ts = hasText ? Ui.Measure(Text, theme.Button) : Size.Empty;
            int gap = 0;
            // The gap is the glyph width plus S(7) spacing, and only when text follows the glyph.
            if (HasGlyph) gap = Ui.Measure(glyph, theme.Icons).Width + (hasText ? theme.S(7) : 0);
            // This centres the glyph and text as one block. For example, Width 113, text 60 and
            // gap 23 give x=15.
            int x = (Width - ts.Width - gap) / 2;
            if (HasGlyph)
            {
                Size gs = Ui.Measure(glyph, theme.Icons);
                // The glyph is nudged down by S(1) relative to plain centring.
                Ui.TextAt(g, glyph, theme.Icons, textColor, x, (Height - gs.Height) / 2 + theme.S(1));
                x += gap;
            }
            if (hasText) Ui.TextAt(g, Text, theme.Button, textColor, x, (Height - ts.Height) / 2);

            // The ring sits 2 scaled pixels inside the edge, and its radius shrinks by the same
            // amount to stay concentric. It is white on the green Primary fill and indigo
            // elsewhere.
            if (Focused && ShowFocusCues)
            {
                var inner = new RectangleF(theme.F(2) + 0.5f, theme.F(2) + 0.5f,
                                           Width - theme.F(4) - 1f, Height - theme.F(4) - 1f);
                // The pen is at least 1 pixel wide even at low scale.
                using (var pen = new Pen(kind == ButtonKind.Primary ? Color.White : Palette.Indigo,
                                         Math.Max(1f, theme.F(1.5))))
                using (var path = Ui.Rounded(inner, radius - theme.F(2)))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawPath(pen, path);
                }
            }
        }
    }
}
