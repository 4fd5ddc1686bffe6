/*
 * Drawing helpers for owner-drawn Windows Forms surfaces, with no state of their own. Rounded
 * builds the corner-rounded path that Fill, Stroke, Bar, Chip and Mark draw, so every rounded
 * shape clamps its corners the same way. All text goes through TextRenderer with BaseFlags, and
 * the Measure and WrappedHeight calls use the same flags as drawing, so sizes a caller lays out
 * match what is painted. Chip, Bar, StatusIcon, Spinner and Ring build on Fill, Dot and the text
 * helpers, and NiceStep picks axis steps. MarkBitmap rasterizes Mark into a new bitmap that the
 * caller then owns and must dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // Shared drawing helpers for owner-drawn surfaces: antialiased shapes, rounded
    // geometry and TextRenderer text drawn and measured with the same base flags.
    internal static class Ui
    {
        /// <summary>
        /// NoPrefix draws '&amp;' literally instead of as a mnemonic underline,
        /// PreserveGraphicsTranslateTransform makes TextRenderer honour the Graphics translation,
        /// and NoPadding removes the side padding. Measuring and drawing with the same flags keeps
        /// measured widths equal to drawn widths.
        /// </summary>
        public const TextFormatFlags BaseFlags = TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding;

        // ---------- Graphics / geometry ----------

        public static void Smooth(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;   // shapes, paths, rounded rects
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        /// <summary>
        /// The caller owns and must dispose the returned path. The diameter is clamped to the
        /// shorter side so opposite arcs never overlap: a 40×20 rectangle with radius 15 gets d =
        /// min(30, 20) = 20, which gives full semicircular ends (a capsule). When d is 1 or less, a
        /// plain rectangle is used.
        /// </summary>
        public static GraphicsPath Rounded(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            if (d <= 1f) { p.AddRectangle(r); return p; }
            // The arcs go clockwise from the top-left corner, 90° each. GDI+ joins consecutive
            // arcs with straight edges, and CloseFigure adds the final left edge.
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        public static void Fill(Graphics g, Color color, RectangleF r, float radius)
        {
            // An empty or negative rectangle draws nothing. The brush and path are disposed on
            // every path out of the method.
            if (r.Width <= 0 || r.Height <= 0) return;
            using (SolidBrush b = new SolidBrush(color))
            using (GraphicsPath p = Rounded(r, radius)) { g.FillPath(b, p); }
        }

        public static void Stroke(Graphics g, Color color, float width, RectangleF r, float radius)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (Pen pen = new Pen(color, width))
            using (GraphicsPath p = Rounded(r, radius)) { g.DrawPath(pen, p); }
        }

        public static void Dot(Graphics g, Color color, float cx, float cy, float radius)
        {
            // No size check here: cx and cy are the centre and radius is half the diameter.
            using (SolidBrush b = new SolidBrush(color))
                g.FillEllipse(b, cx - radius, cy - radius, radius * 2f, radius * 2f);
        }

        // ---------- Text ----------

        // ClearType, mnemonic-free.
        public static void Text(Graphics g, string text, Font font, Color color, Rectangle r, TextFormatFlags extra)
        {
            // Null or empty text, a null font or an empty rectangle returns silently. Extra flags
            // are added to BaseFlags and never replace them.
            if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0 || font == null) return;
            TextRenderer.DrawText(g, text, font, r, color, BaseFlags | extra);
        }

        public static void TextAt(Graphics g, string text, Font font, Color color, int x, int y)
        {
            if (string.IsNullOrEmpty(text) || font == null) return;
            // Drawn at a point without a bounding rectangle, so nothing is clipped or truncated.
            TextRenderer.DrawText(g, text, font, new Point(x, y), color, BaseFlags);
        }

        public static void TextFit(Graphics g, string text, Font font, Color color, int x, int y, int maxWidth)
        {
            if (string.IsNullOrEmpty(text) || maxWidth <= 0 || font == null) return;
            // The rectangle height comes from the single-line measure, so it is exactly one line
            // tall. EndEllipsis then cuts off anything wider than maxWidth.
            Size s = Measure(text, font);
            Text(g, text, font, color, new Rectangle(x, y, maxWidth, s.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }

        public static void TextCentered(Graphics g, string text, Font font, Color color, int x, int y, int width)
        {
            if (string.IsNullOrEmpty(text) || font == null) return;
            Size s = Measure(text, font);
            // The offset uses integer division and is clamped at zero: width 100 with text 60
            // starts at x + 20, while text 140 wide starts at x and is ellipsized at 100.
            TextFit(g, text, font, color, x + Math.Max(0, (width - s.Width) / 2), y, width);
        }

        public static Size Measure(string text, Font font)
        {
            if (font == null) return Size.Empty;
            // Empty text is measured as one space, so the result still has a line height instead
            // of zero. The unbounded proposed size prevents any wrapping.
            return TextRenderer.MeasureText(string.IsNullOrEmpty(text) ? " " : text, font, new Size(int.MaxValue, int.MaxValue), BaseFlags);
        }

        public static int WrappedHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0 || font == null) return 0;
            // Uses the same TextBoxControl | WordBreak flags as Wrapped, so this height is the
            // height Wrapped will paint inside the same width. Empty text or a non-positive width
            // yields 0.
            return TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), BaseFlags | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
        }

        public static void Wrapped(Graphics g, string text, Font font, Color color, Rectangle r)
        {
            // Inherits Text's silent return on empty input.
            Text(g, text, font, color, r, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        }

        // Capsule chips: exact horizontal padding, a real rounded pill behind centered text.
        public static int Chip(Graphics g, Theme t, string text, Color fore, Color back, int x, int y)
        {
            Size s = Measure(text, t.SmallBold);
            // The pill is the text size plus F(16) across and F(6) down, and the text is inset by
            // S(8) and S(3). A radius of half the height makes the ends fully round.
            RectangleF r = new RectangleF(x, y, s.Width + t.F(16), s.Height + t.F(6));
            Fill(g, back, r, r.Height / 2f);
            TextAt(g, text, t.SmallBold, fore, x + t.S(8), y + t.S(3));
            // Rounded up so a caller advancing x by this value never overlaps the next chip.
            return (int)Math.Ceiling(r.Width);
        }

        public static int Chip(Graphics g, Theme t, string text, Tone tone, int x, int y)
        {
            return Chip(g, t, text, Palette.Ink(tone), Palette.Soft(tone), x, y);
        }

        public static int ChipWidth(Theme t, string text) { return Measure(text, t.SmallBold).Width + t.S(16); }
        /// <summary>
        /// "Ag" has both an ascender and a descender, giving a full line height whatever the chip
        /// text is.
        /// </summary>
        public static int ChipHeight(Theme t) { return Measure("Ag", t.SmallBold).Height + t.S(6); }

        // ---------- Shared status visuals ----------

        // A thin capsule track with a filled pill of the fraction.
        public static void Bar(Graphics g, RectangleF r, double fraction, Color fill, Color track)
        {
            Fill(g, track, r, r.Height / 2f);
            // The fraction is clamped to [0, 1]: width 200 at 0.3 gives w = 60. The fill is
            // skipped below half a pixel and widened to at least the bar height, so 0.01 of a
            // 200×6 bar (w = 2) still shows as a round 6-wide dot.
            float w = (float)(r.Width * Math.Max(0, Math.Min(1, fraction)));
            if (w > 0.5f) Fill(g, fill, new RectangleF(r.X, r.Y, Math.Max(w, r.Height), r.Height), r.Height / 2f);
        }

        // The outcome glyph: a colored disc carrying a stroked white symbol (or a
        // stroked neutral ring for "cancelled") — one design wherever an outcome shows.
        public static void StatusIcon(Graphics g, Tone tone, RectangleF r)
        {
            // The glyph is centred in r, and its radius comes from the shorter side. Every symbol
            // coordinate below is a fraction of that radius.
            Color color = Palette.Of(tone);
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            float rad = Math.Min(r.Width, r.Height) / 2f;
            if (tone == Tone.Neutral)
            {
                // The neutral ring is inset by one pixel so its stroke stays inside r.
                using (Pen p = new Pen(Palette.Faint, Math.Max(1.2f, rad * 0.16f)))
                    g.DrawEllipse(p, cx - rad + 1, cy - rad + 1, rad * 2 - 2, rad * 2 - 2);
                return;
            }
            Dot(g, color, cx, cy, rad);
            // The stroke is 20% of the radius with a 1.4 minimum, and the white dots use 0.62 of
            // that width so they read as the same weight.
            float sw = Math.Max(1.4f, rad * 0.2f);
            using (Pen p = new Pen(Color.White, sw))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                switch (tone)
                {
                    case Tone.Good:
                        g.DrawLines(p, new[] { new PointF(cx - rad * 0.42f, cy + rad * 0.02f), new PointF(cx - rad * 0.10f, cy + rad * 0.34f), new PointF(cx + rad * 0.45f, cy - rad * 0.30f) });
                        break;
                    case Tone.Warn:
                        g.DrawLine(p, cx, cy - rad * 0.45f, cx, cy + rad * 0.12f);
                        Dot(g, Color.White, cx, cy + rad * 0.42f, sw * 0.62f);
                        break;
                    case Tone.Bad:
                        g.DrawLine(p, cx - rad * 0.32f, cy - rad * 0.32f, cx + rad * 0.32f, cy + rad * 0.32f);
                        g.DrawLine(p, cx + rad * 0.32f, cy - rad * 0.32f, cx - rad * 0.32f, cy + rad * 0.32f);
                        break;
                    // Any tone not listed above gets an upright "i": a dot over a short bar.
                    default:
                        Dot(g, Color.White, cx, cy - rad * 0.42f, sw * 0.62f);
                        g.DrawLine(p, cx, cy - rad * 0.10f, cx, cy + rad * 0.45f);
                        break;
                }
            }
        }

        public static void Spinner(Graphics g, RectangleF r, float angle, Color color, float width)
        {
            using (Pen track = new Pen(Palette.Track, width)) using (Pen arc = new Pen(color, width))
            {
                arc.StartCap = LineCap.Round; arc.EndCap = LineCap.Round;
                g.DrawEllipse(track, r);
                // The full track circle is drawn first, then a fixed 100° arc starting at angle on
                // top of it. Animation comes only from the caller changing angle between paints.
                g.DrawArc(arc, r, angle, 100f);
            }
        }

        public static void Ring(Graphics g, RectangleF arc, double fraction, Color color, float thickness)
        {
            using (Pen track = new Pen(Palette.Track, thickness))
            { track.StartCap = LineCap.Round; track.EndCap = LineCap.Round; g.DrawArc(track, arc, 135f, 270f); }
            if (fraction > 0)
            {
                // Only the upper bound is clamped here; the positive check above handles zero and
                // negatives. A fraction of 0.5 sweeps 135°, and a tiny positive value is raised to
                // 0.5° so its round caps still show.
                float sweep = (float)(270.0 * Math.Min(1.0, fraction));
                using (Pen p = new Pen(color, thickness))
                { p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; g.DrawArc(p, arc, 135f, Math.Max(0.5f, sweep)); }
            }
        }

        // ---------- Chart math ----------

        // 1/2/5×10^k rounding for axis gridlines — nice steps instead of round(max/5),
        // which prints decimal (0.4, 0.4, 0.8 …) or repeated axis labels (39, 39, 39).
        public static double NiceStep(double raw)
        {
            // Invalid input (zero, negative, NaN, infinite) falls back to 1.
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double r = raw / magnitude;
            // The result is never below raw. For 37, magnitude is 10 and r = 3.7, giving 5 × 10 =
            // 50. For 0.42, magnitude is 0.1 and r = 4.2, giving 0.5. Exactly 100 stays 100.
            double step = r <= 1 ? 1 : r <= 2 ? 2 : r <= 5 ? 5 : 10;
            return step * magnitude;
        }

        // ---------- Window mark (rasterize once per DPI) ----------

        // A rounded gradient carrying a white progress ring (open on the right) and a
        // centred glyph — all expressed on the canonical 64-unit mark geometry.
        public static Bitmap MarkBitmap(MarkStyle style, int size)
        {
            // The caller owns the bitmap. ARGB plus a transparent clear keeps the rounded corners
            // see-through.
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Smooth(g);
                g.Clear(Color.Transparent);
                // Insetting by half a pixel and shrinking by one keeps antialiased edges inside
                // the bitmap instead of clipped at its border.
                Mark(g, new RectangleF(0.5f, 0.5f, size - 1, size - 1), style);
            }
            return bmp;
        }

        public static void Mark(Graphics g, RectangleF r, MarkStyle style)
        {
            // The gradient runs at 45° from style.From to style.To, and the corner radius is 24%
            // of the width.
            using (LinearGradientBrush b = new LinearGradientBrush(r, style.From, style.To, 45f))
            using (GraphicsPath p = Rounded(r, r.Width * 0.24f)) { g.FillPath(b, p); }

            // s maps the 64-unit design grid to pixels, and P converts a design point. For a
            // 32-pixel bitmap, r.Width is 31 and s ≈ 0.484, so design point (31, 22) lands near
            // (15.5, 11.2).
            float s = r.Width / 64f, ox = r.X, oy = r.Y;
            Func<float, float, PointF> P = (x, y) => new PointF(ox + x * s, oy + y * s);

            // The progress ring, white.
            using (Pen ring = new Pen(Color.White, Math.Max(1.6f, 6.5f * s)))
            {
                ring.StartCap = LineCap.Round; ring.EndCap = LineCap.Round;
                // A 42-unit circle inset 11 units, starting at 40° and sweeping 280°, leaves an
                // 80° gap centred on the right. The pen width has a 1.6 minimum so small icons
                // keep a visible ring.
                g.DrawArc(ring, ox + 11 * s, oy + 11 * s, 42 * s, 42 * s, 40f, 280f);
            }

            // The glyph pen is 5 units wide with a 1.3-pixel floor. Ellipses and arcs compute
            // their rectangles inline from ox, oy and s instead of going through P.
            using (Pen pen = new Pen(Color.White, Math.Max(1.3f, 5f * s)))
            {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                switch (style.Glyph)
                {
                    case MarkGlyph.Magnifier:
                        g.DrawEllipse(pen, ox + 23.5f * s, oy + 22.5f * s, 13 * s, 13 * s);
                        g.DrawLine(pen, P(34.5f, 33.5f), P(40f, 39f));
                        break;
                    case MarkGlyph.ArrowUp:
                        g.DrawLine(pen, P(31, 43), P(31, 22));
                        g.DrawLines(pen, new[] { P(24, 29), P(31, 22), P(38, 29) });
                        break;
                    case MarkGlyph.Disk:
                        g.DrawEllipse(pen, ox + 22 * s, oy + 22 * s, 19 * s, 19 * s);
                        Dot(g, Color.White, ox + 31.5f * s, oy + 31.5f * s, 2.8f * s);
                        break;
                    case MarkGlyph.Plug:
                        g.DrawLine(pen, P(27, 20), P(27, 25));
                        g.DrawLine(pen, P(35, 20), P(35, 25));
                        // The rounded body path is disposed straight after drawing. The same
                        // pattern is used for the Display, Chip and Keys outlines.
                        using (GraphicsPath body = Rounded(new RectangleF(ox + 22.5f * s, oy + 26 * s, 17 * s, 10 * s), 4 * s))
                            g.DrawPath(pen, body);
                        g.DrawLine(pen, P(31, 36), P(31, 44));
                        break;
                    case MarkGlyph.Thermo:
                        g.DrawLine(pen, P(31, 21), P(31, 35));
                        Dot(g, Color.White, ox + 31 * s, oy + 39.5f * s, 5 * s);
                        g.DrawLine(pen, P(36.5f, 24), P(39, 24));
                        g.DrawLine(pen, P(36.5f, 30), P(39, 30));
                        break;
                    case MarkGlyph.Usb:
                        g.DrawLine(pen, P(31, 21), P(31, 40));
                        g.DrawLines(pen, new[] { P(31, 35), P(25, 30), P(25, 27) });
                        g.DrawLines(pen, new[] { P(31, 32), P(37, 27), P(37, 25) });
                        Dot(g, Color.White, ox + 31 * s, oy + 42 * s, 3.6f * s);
                        break;
                    case MarkGlyph.Wifi:
                        g.DrawArc(pen, ox + 19 * s, oy + 27 * s, 24 * s, 24 * s, 225f, 90f);
                        g.DrawArc(pen, ox + 24.5f * s, oy + 32.5f * s, 13 * s, 13 * s, 225f, 90f);
                        Dot(g, Color.White, ox + 31 * s, oy + 41 * s, 3.2f * s);
                        break;
                    case MarkGlyph.Display:
                        using (GraphicsPath mon = Rounded(new RectangleF(ox + 21.5f * s, oy + 22 * s, 19 * s, 14 * s), 2.5f * s))
                            g.DrawPath(pen, mon);
                        g.DrawLine(pen, P(31, 36), P(31, 41));
                        g.DrawLine(pen, P(26.5f, 42.5f), P(35.5f, 42.5f));
                        break;
                    case MarkGlyph.Info:
                        Dot(g, Color.White, ox + 31 * s, oy + 22.5f * s, 3.4f * s);
                        g.DrawLine(pen, P(31, 29), P(31, 42));
                        break;
                    case MarkGlyph.Gauge:
                        g.DrawArc(pen, ox + 21 * s, oy + 25 * s, 20 * s, 20 * s, 180f, 180f);
                        g.DrawLine(pen, P(31, 37), P(37, 29));
                        Dot(g, Color.White, ox + 31 * s, oy + 37 * s, 3 * s);
                        break;
                    case MarkGlyph.Pie:
                        g.DrawEllipse(pen, ox + 22 * s, oy + 22 * s, 19 * s, 19 * s);
                        g.DrawLines(pen, new[] { P(31.5f, 22), P(31.5f, 31.5f), P(40.5f, 31.5f) });
                        break;
                    case MarkGlyph.Chip:
                        using (GraphicsPath core = Rounded(new RectangleF(ox + 24.5f * s, oy + 24.5f * s, 14 * s, 14 * s), 2.5f * s))
                            g.DrawPath(pen, core);
                        g.DrawLine(pen, P(20.5f, 28), P(24, 28));
                        g.DrawLine(pen, P(20.5f, 35), P(24, 35));
                        g.DrawLine(pen, P(39, 28), P(42.5f, 28));
                        g.DrawLine(pen, P(39, 35), P(42.5f, 35));
                        break;
                    case MarkGlyph.Alert:
                        g.DrawPolygon(pen, new[] { P(31.5f, 21), P(42, 40), P(21, 40) });
                        g.DrawLine(pen, P(31.5f, 28.5f), P(31.5f, 32.5f));
                        Dot(g, Color.White, ox + 31.5f * s, oy + 36.2f * s, 2.4f * s);
                        break;
                    case MarkGlyph.Keys:
                        using (GraphicsPath rail = Rounded(new RectangleF(ox + 20.5f * s, oy + 24.5f * s, 22 * s, 14 * s), 3 * s))
                            g.DrawPath(pen, rail);
                        Dot(g, Color.White, ox + 26 * s, oy + 29.5f * s, 1.7f * s);
                        Dot(g, Color.White, ox + 31.5f * s, oy + 29.5f * s, 1.7f * s);
                        Dot(g, Color.White, ox + 37 * s, oy + 29.5f * s, 1.7f * s);
                        g.DrawLine(pen, P(27, 34), P(36, 34));
                        break;
                    case MarkGlyph.Scan:
                        // Scan and Bell use their own thinner 4-unit pen (1.2 minimum) instead of
                        // the shared glyph pen.
                        using (Pen brackets = new Pen(Color.White, Math.Max(1.2f, 4 * s)))
                        {
                            brackets.StartCap = LineCap.Round; brackets.EndCap = LineCap.Round; brackets.LineJoin = LineJoin.Round;
                            g.DrawLines(brackets, new[] { P(22, 27), P(22, 22), P(27, 22) });
                            g.DrawLines(brackets, new[] { P(36, 22), P(41, 22), P(41, 27) });
                            g.DrawLines(brackets, new[] { P(22, 36), P(22, 41), P(27, 41) });
                            g.DrawLines(brackets, new[] { P(36, 41), P(41, 41), P(41, 36) });
                            g.DrawLine(brackets, P(26.5f, 31.5f), P(36.5f, 31.5f));
                        }
                        break;
                    case MarkGlyph.Bell:
                        using (Pen bell = new Pen(Color.White, Math.Max(1.2f, 4 * s)))
                        using (GraphicsPath outline = new GraphicsPath())
                        {
                            bell.StartCap = LineCap.Round; bell.EndCap = LineCap.Round; bell.LineJoin = LineJoin.Round;
                            // The outline runs from the left foot, up the left side and over the
                            // top semicircle, then down the right side to the right foot.
                            // CloseFigure joins the feet with the bottom edge, and the dot below
                            // sits under that edge.
                            outline.AddLine(P(22, 37), P(24, 33.5f));
                            outline.AddLine(P(24, 33.5f), P(24, 28.5f));
                            outline.AddArc(ox + 24 * s, oy + 21 * s, 15 * s, 15 * s, 180f, 180f);
                            outline.AddLine(P(39, 28.5f), P(39, 33.5f));
                            outline.AddLine(P(39, 33.5f), P(41, 37));
                            outline.CloseFigure();
                            g.DrawPath(bell, outline);
                            Dot(g, Color.White, ox + 31.5f * s, oy + 41.5f * s, 2.6f * s);
                        }
                        break;
                    // Any glyph value not listed falls back to a four-point zigzag polyline.
                    default:
                        g.DrawLines(pen, new[] { P(35.5f, 20), P(26, 33), P(37, 33), P(28.5f, 44) });
                        break;
                }
            }
        }
    }
}
