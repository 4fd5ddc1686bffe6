/*
 * Palette holds fixed colours: neutrals, accents, pale fills, line colours and a chart Series. Its
 * Tone lookups map each Tone to an accent, fill, border and text colour, with a neutral fallback
 * for any Tone it does not name. Theme builds every font for one DPI, scaled from a 96-dpi base,
 * and offers S and F to scale pixel measures the same way. A Theme owns the fonts it made, and
 * Dispose frees all of them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit
{
    // LanmeLio brand palette.
    internal static class Palette
    {
        public static readonly Color Page = Color.FromArgb(246, 247, 251);
        public static readonly Color Card = Color.White;
        public static readonly Color Border = Color.FromArgb(227, 231, 239);
        public static readonly Color Text = Color.FromArgb(12, 18, 32);
        public static readonly Color Muted = Color.FromArgb(91, 101, 121);
        public static readonly Color Faint = Color.FromArgb(152, 162, 179);
        public static readonly Color Track = Color.FromArgb(238, 240, 246);
        public static readonly Color Hover = Color.FromArgb(241, 243, 248);

        public static readonly Color Green = Color.FromArgb(16, 178, 108);
        public static readonly Color GreenDark = Color.FromArgb(12, 153, 92);
        public static readonly Color Indigo = Color.FromArgb(91, 91, 246);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        public static readonly Color Red = Color.FromArgb(229, 72, 77);
        public static readonly Color Sky = Color.FromArgb(14, 165, 233);

        public static readonly Color GreenSoft = Color.FromArgb(233, 248, 241);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 238, 254);
        public static readonly Color AmberSoft = Color.FromArgb(254, 246, 232);
        public static readonly Color RedSoft = Color.FromArgb(253, 236, 237);
        public static readonly Color GreySoft = Color.FromArgb(241, 243, 247);

        public static readonly Color GreenLine = Color.FromArgb(189, 233, 212);
        public static readonly Color AmberLine = Color.FromArgb(245, 216, 170);
        public static readonly Color RedLine = Color.FromArgb(245, 196, 198);
        public static readonly Color IndigoLine = Color.FromArgb(208, 208, 252);

        /// <summary>
        /// Six colours in a fixed order: the five accents, then a purple.
        /// </summary>
        public static readonly Color[] Series = new[]
        {
            Indigo, Green, Amber, Red, Sky, Color.FromArgb(168, 85, 247)
        };

        public static Color Of(Tone t)
        {
            // A Tone other than Good, Warn, Bad or Info falls back to Faint here, GreySoft in
            // Soft, Border in Line and Muted in Ink.
            switch (t) { case Tone.Good: return Green; case Tone.Warn: return Amber; case Tone.Bad: return Red; case Tone.Info: return Indigo; default: return Faint; }
        }
        public static Color Soft(Tone t)
        {
            switch (t) { case Tone.Good: return GreenSoft; case Tone.Warn: return AmberSoft; case Tone.Bad: return RedSoft; case Tone.Info: return IndigoSoft; default: return GreySoft; }
        }
        public static Color Line(Tone t)
        {
            switch (t) { case Tone.Good: return GreenLine; case Tone.Warn: return AmberLine; case Tone.Bad: return RedLine; case Tone.Info: return IndigoLine; default: return Border; }
        }
        public static Color Ink(Tone t)
        {
            // Ink returns deeper shades than Of for the same Tone, with Good reusing GreenDark.
            switch (t) { case Tone.Good: return GreenDark; case Tone.Warn: return Color.FromArgb(180, 83, 9); case Tone.Bad: return Color.FromArgb(197, 48, 48); case Tone.Info: return Color.FromArgb(67, 56, 202); default: return Muted; }
        }
        public static Color Blend(Color a, Color b, double t)
        {
            // Out-of-range t is clamped to the end colours, and the result is always opaque
            // because alpha is not blended. Black to white at t=0.5 gives 127 for each channel,
            // since the cast truncates.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }
    }

    // Fonts sized for one monitor's DPI.
    internal sealed class Theme : IDisposable
    {
        // The icon font is the first of these that is installed; without one,
        // buttons simply draw no glyph.
        private static readonly string iconFamily = FindIconFamily();
        /// <summary>
        /// The two families are tried in the order listed and the first installed one wins. A
        /// failure while listing fonts is caught and treated as no icon font.
        /// </summary>
        private static string FindIconFamily()
        {
            try
            {
                // The collection is disposed after the search, and the family name is kept as a
                // string.
                using (var fonts = new System.Drawing.Text.InstalledFontCollection())
                    foreach (var name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                        if (fonts.Families.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                            return name;
            }
            catch (ArgumentException) { }
            catch (ExternalException) { }
            return null;
        }

        public Theme(int dpi)
        {
            // A non-positive dpi is treated as 96, so Scale is never zero or negative.
            Dpi = dpi <= 0 ? 96 : dpi;
            // For example, 144 dpi gives a Scale of 1.5.
            Scale = Dpi / 96f;
            AppTitle = Make("Segoe UI Semibold", 17f);
            Subtitle = Make("Segoe UI", 12.5f);
            CardTitle = Make("Segoe UI Semibold", 14f);
            Body = Make("Segoe UI", 13f);
            BodyBold = Make("Segoe UI Semibold", 13f);
            Small = Make("Segoe UI", 11.5f);
            SmallBold = Make("Segoe UI Semibold", 11.5f);
            Label = Make("Segoe UI Semibold", 10.5f);
            Big = Make("Segoe UI Semibold", 26f);
            Huge = Make("Segoe UI Semibold", 31f);
            Button = Make("Segoe UI Semibold", 12.5f);
            Mono = Make("Consolas", 13f);
            // Without an icon family both icon fonts stay null, which FlatButton's HasGlyph
            // checks.
            Icons = iconFamily != null ? Make(iconFamily, 12f) : null;
            IconsLarge = iconFamily != null ? Make(iconFamily, 20f) : null;
        }

        public int Dpi { get; private set; }
        public float Scale { get; private set; }

        public Font AppTitle { get; private set; }
        public Font Subtitle { get; private set; }
        public Font CardTitle { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Label { get; private set; }
        public Font Big { get; private set; }
        public Font Huge { get; private set; }
        public Font Button { get; private set; }
        public Font Mono { get; private set; }
        public Font Icons { get; private set; }
        public Font IconsLarge { get; private set; }

        // Scale a base-96-dpi pixel measurement to this monitor.
        public int S(double value) { return (int)Math.Round(value * Scale); }
        /// <summary>
        /// F keeps the fraction for drawing coordinates, while S rounds. At Scale 1.25, S(7) is
        /// 8.75 rounded to 9 and F(7) is 8.75.
        /// </summary>
        public float F(double value) { return (float)(value * Scale); }

        private Font Make(string family, float px)
        {
            // Sizes are set in pixels, not points, so they follow Scale directly; Body at 144 dpi
            // is 13*1.5 = 19.5 pixels.
            return new Font(family, px * Scale, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public void Dispose()
        {
            // Icons and IconsLarge can be null, which is why each font is checked before disposal.
            foreach (Font f in new[] { AppTitle, Subtitle, CardTitle, Body, BodyBold,
                                       Small, SmallBold, Label, Big, Huge, Button, Mono,
                                       Icons, IconsLarge })
                if (f != null) f.Dispose();
        }
    }
}
