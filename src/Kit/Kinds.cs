/*
 * Shared vocabulary for the UI kit: small enums that choose a tone, a button style, a chart style
 * and a glyph, plus MarkStyle, which pairs the two end colors of a gradient with a glyph to form
 * an app's mark. Each preset is built once as a static field and is only read after that.
 * MainWindow passes MarkStyle.Space to Ui.MarkBitmap to draw both its window icon and its header
 * mark.
 */
using System.Drawing;

namespace LanmeLio.Kit
{
    // Neutral comes first, so a tone that was never set reads as neutral.
    internal enum Tone { Neutral, Good, Warn, Bad, Info }

    /// <summary>
    /// Each button picks one of these. The window uses Primary for the folder scan in its header
    /// and Secondary for the Stop actions on its progress cards.
    /// </summary>
    internal enum ButtonKind { Primary, Secondary, Link }

    /// <summary>
    /// The space-by-type chart in MainWindow uses Bars.
    /// </summary>
    internal enum ChartKind { Line, Bars }

    // Bolt is the zigzag that Ui.Mark draws for any glyph it has no case for.
    internal enum MarkGlyph { Bolt, Magnifier, ArrowUp, Disk, Plug, Thermo, Usb, Wifi, Display, Info, Gauge, Pie, Chip, Alert, Keys, Scan, Bell }

    // An app's mark: a gradient and the glyph drawn on it.
    internal sealed class MarkStyle
    {
        /// <summary>
        /// The setters are private, so a style's colors and glyph are fixed once it is built, and
        /// no reader can change the shared presets below.
        /// </summary>
        public MarkStyle(Color from, Color to, MarkGlyph glyph) { From = from; To = to; Glyph = glyph; }
        public Color From { get; private set; }
        public Color To { get; private set; }
        public MarkGlyph Glyph { get; private set; }

        /// <summary>
        /// There is one preset per app, each created once when the class is first used. From and To
        /// are the two ends of the mark's gradient.
        /// </summary>
        public static readonly MarkStyle Analyzer = new MarkStyle(Palette.Green, Palette.GreenDark, MarkGlyph.Bolt);
        public static readonly MarkStyle Label = new MarkStyle(Palette.Sky, Palette.Indigo, MarkGlyph.Scan);
        public static readonly MarkStyle Alarm = new MarkStyle(Palette.Amber, Palette.Red, MarkGlyph.Bell);
        public static readonly MarkStyle Inspector = new MarkStyle(Palette.Indigo, Color.FromArgb(168, 85, 247), MarkGlyph.Magnifier);
        public static readonly MarkStyle Upgrade = new MarkStyle(Palette.Green, Palette.Sky, MarkGlyph.ArrowUp);
        public static readonly MarkStyle Disk = new MarkStyle(Palette.Sky, Color.FromArgb(2, 132, 199), MarkGlyph.Disk);
        public static readonly MarkStyle Power = new MarkStyle(Color.FromArgb(234, 179, 8), Palette.Amber, MarkGlyph.Plug);
        public static readonly MarkStyle Cool = new MarkStyle(Palette.Sky, Palette.Red, MarkGlyph.Thermo);
        public static readonly MarkStyle SystemInfo = new MarkStyle(Palette.Indigo, Palette.Sky, MarkGlyph.Info);
        public static readonly MarkStyle Benchmark = new MarkStyle(Palette.Red, Color.FromArgb(168, 85, 247), MarkGlyph.Gauge);
        public static readonly MarkStyle Display = new MarkStyle(Color.FromArgb(168, 85, 247), Palette.Sky, MarkGlyph.Display);
        public static readonly MarkStyle Wifi = new MarkStyle(Palette.Sky, Palette.Green, MarkGlyph.Wifi);
        public static readonly MarkStyle Usb = new MarkStyle(Color.FromArgb(71, 85, 105), Palette.Indigo, MarkGlyph.Usb);
        public static readonly MarkStyle Space = new MarkStyle(Palette.Indigo, Palette.Green, MarkGlyph.Pie);
        public static readonly MarkStyle Drivers = new MarkStyle(Color.FromArgb(71, 85, 105), Palette.Green, MarkGlyph.Chip);
        public static readonly MarkStyle Crash = new MarkStyle(Palette.Red, Palette.Amber, MarkGlyph.Alert);
        public static readonly MarkStyle Input = new MarkStyle(Color.FromArgb(168, 85, 247), Palette.Indigo, MarkGlyph.Keys);
    }
}
