/*
 * ToolsCard shows up to six other suite apps as tiles, plus a link button to the full app list.
 * The constructor picks and orders the apps and makes one "Learn more" button per tile. Columns
 * picks one to three columns from the width, and Tile(i) derives each tile's rectangle from that.
 * MeasureHeight, LayoutChildren, PaintContent and the hover and click hit tests all share the Tile
 * geometry. A click on a tile or on its button opens that app's site page through Links.Open.
 * LanmelioApp is a record set only in its constructor, and LanmelioApps.All is the fixed list of
 * apps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // A compact grid of the other apps. It takes only as much height as it
    // needs: on a small or narrow window it lays its tiles out in fewer
    // columns, and those columns wrap more descriptions.
    //
    // The running app is left out, the battery analyzer always comes first,
    // and the rest follow in an order seeded by this app's slug, so each app
    // shows a different but stable selection. At most six tiles are shown.
    internal sealed class ToolsCard : CardBase
    {
        /// <summary>
        /// Parallel to buttons: buttons[i] belongs to apps[i].
        /// </summary>
        private readonly List<LanmelioApp> apps;
        private readonly FlatButton allButton;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        /// <summary>
        /// -1 means no tile is hovered.
        /// </summary>
        private int hoverTile = -1;

        // The order is seeded by the app, but the first tile is pinned to the
        // analyzer.
        public ToolsCard(Theme t, IWin32Window owner) : base(t)
        {
            Title = "More free tools from LanmeLio";
            // Drops the running app by comparing slugs.
            var available = LanmelioApps.All.Where(a => a.Slug != AppInfo.Slug).ToList();
            // Taking % 97 before Math.Abs keeps the seed between 0 and 96, and a null slug hashes
            // as "".
            int seed = Math.Abs((AppInfo.Slug ?? "").GetHashCode() % 97);
            // The analyzer is first when present, which it is not when the running app is the
            // analyzer. The other apps are sorted by their slug hash XOR the seed, masked to a
            // non-negative value, and then the list is cut to six.
            apps = available.Where(a => a.Slug == "analyzer")
                .Concat(available.Where(a => a.Slug != "analyzer").OrderBy(a => (a.Slug.GetHashCode() ^ seed) & 0x7fffffff))
                .Take(6).ToList();

            // This button opens the site's /apps page.
            allButton = new FlatButton(t, "All free apps", ButtonKind.Link, "\uE774");
            allButton.Compact = true;
            allButton.Click += (s, e) => Links.Open(owner, AppInfo.SiteUrl("/apps"));
            AddButton(allButton);
            foreach (var a in apps)
            {
                var b = new FlatButton(t, "Learn more", ButtonKind.Link, null);
                b.Compact = true;
                // Binds each lambda to this iteration's app, so every button opens its own page.
                var captured = a;
                b.Click += (s, e) => Links.Open(owner, AppInfo.SiteUrl(captured.SitePath));
                AddButton(b);
                buttons.Add(b);
            }
        }

        // Tiles need enough room to read; narrower windows get fewer columns
        // and taller tiles instead of something unreadable.
        private int Columns(int width)
        {
            // The thresholds are scaled, so T.S(900) and T.S(560) decide 3, 2 or 1 columns; at
            // Scale 1, widths of 1000, 700 and 500 give 3, 2 and 1.
            if (width >= T.S(900)) return 3;
            return width >= T.S(560) ? 2 : 1;
        }
        private int TileHeight { get { return T.S(84); } }

        /// <summary>
        /// A linear scan over the tiles; points in the gaps or the title band return -1.
        /// </summary>
        private int TileAt(Point p)
        {
            for (int i = 0; i < apps.Count; i++)
                if (Tile(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hit = TileAt(e.Location);
            if (hit != hoverTile)
            {
                hoverTile = hit;
                // The hand cursor shows only over a tile, and repainting happens only when the
                // hovered tile changes.
                Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (hoverTile != -1) { hoverTile = -1; Cursor = Cursors.Default; Invalidate(); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only left clicks open a page, using the containing form as the owner.
            int hit = e.Button == MouseButtons.Left ? TileAt(e.Location) : -1;
            if (hit >= 0) Links.Open(FindForm(), AppInfo.SiteUrl(apps[hit].SitePath));
            base.OnMouseClick(e);
        }

        // Height of an app's description as it will wrap inside a tile this
        // wide, clamped to the two lines a tile reserves.
        private int TaglineHeight(int tileWidth, LanmelioApp a)
        {
            // The description wraps in the tile width minus the S(50) icon column and is capped at
            // S(40).
            return Math.Min(Ui.WrappedHeight(a.Tagline, T.Small, tileWidth - T.S(50)), T.S(40));
        }

        public override int MeasureHeight(int width)
        {
            int cols = Columns(width);
            // Ceiling division: 6 apps in 2 columns give 3 rows, and 5 apps in 3 columns give 2
            // rows.
            int rows = (apps.Count + cols - 1) / cols;
            // Uses the same row pitch as Tile: rows of TileHeight with S(10) between them, padded
            // top and bottom, with S(4) taken off the bottom padding.
            return Pad + TitleHeight + rows * TileHeight + (rows - 1) * T.S(10) + Pad - T.S(4);
        }

        private Rectangle Tile(int i)
        {
            int cols = Columns(Width);
            int gap = T.S(12);
            // The space left after padding and the S(12) gaps is split evenly, and any remainder
            // from integer division stays at the right.
            int w = (Width - Pad * 2 - gap * (cols - 1)) / cols;
            int col = i % cols, row = i / cols;
            // The row pitch TileHeight+S(10) matches MeasureHeight, so the last row ends where the
            // measured height expects.
            return new Rectangle(Pad + col * (w + gap), Pad + TitleHeight + row * (TileHeight + T.S(10)),
                                 w, TileHeight);
        }

        protected override void LayoutChildren()
        {
            allButton.SetTheme(T);
            allButton.Compact = true;
            // Pinned to the top right and raised S(8) into the title band.
            allButton.Location = new Point(Width - Pad - allButton.Width, Pad - T.S(8));
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].SetTheme(T);
                buttons[i].Compact = true;
                var r = Tile(i);
                // Directly under the wrapped description, with no blank line.
                int y = r.Top + T.S(22) + TaglineHeight(r.Width, apps[i]) - T.S(2);
                // A Link button pads its text by S(6), so shifting it left by S(6) lines its text
                // up with the description column at r.Left+S(50).
                buttons[i].Location = new Point(r.Left + T.S(50) - T.S(6),
                                                Math.Min(y, r.Bottom - buttons[i].Height));
            }
        }

        protected override void PaintContent(Graphics g)
        {
            for (int i = 0; i < apps.Count; i++)
            {
                var a = apps[i];
                var r = Tile(i);
                // The app's mark sits in a 38-pixel square in the left column, S(4) below the tile
                // top.
                Ui.Mark(g, new RectangleF(r.Left, r.Top + T.F(4), T.F(38), T.F(38)), a.Mark);
                int tx = r.Left + T.S(50);
                int tw = r.Width - T.S(50);

                // Ellipsis is a hard backstop above the measured room each
                // description was given, so a tall wrap can never spill out.
                Ui.TextFit(g, a.Name, T.BodyBold, i == hoverTile ? Palette.Indigo : Palette.Text,
                           tx, r.Top + T.S(2), tw);
                // The same height is used in LayoutChildren, so each button lands directly under
                // the text drawn here.
                int tagH = TaglineHeight(r.Width, a);
                Ui.Text(g, a.Tagline, T.Small, Palette.Muted,
                        new Rectangle(tx, r.Top + T.S(22), tw, tagH),
                        TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            }
        }
    }

    // One app in the suite.
    internal sealed class LanmelioApp
    {
        /// <summary>
        /// Stores the values as given and checks none of them.
        /// </summary>
        public LanmelioApp(string slug, string name, string tagline, MarkStyle mark, string sitePath)
        {
            Slug = slug; Name = name; Tagline = tagline; Mark = mark; SitePath = sitePath;
        }
        public string Slug { get; private set; }
        public string Name { get; private set; }
        public string Tagline { get; private set; }
        public MarkStyle Mark { get; private set; }
        public string SitePath { get; private set; }
    }

    /// <summary>
    /// Slug is matched against AppInfo.Slug and "analyzer" by ToolsCard, and SitePath is passed to
    /// AppInfo.SiteUrl.
    /// </summary>
    internal static class LanmelioApps
    {
        // Every app in the suite.
        public static readonly LanmelioApp[] All = new[]
        {
            new LanmelioApp("analyzer",  "Battery Analyzer",         "Laptop battery health, wear, cycles and the right replacement.",    MarkStyle.Analyzer,    "/battery-analyzer"),
            new LanmelioApp("label",     "Battery Label Scanner",    "Photo of a battery label: part number, specs and the right replacement.", MarkStyle.Label, "/apps/battery-label-scanner"),
            new LanmelioApp("alarm",     "Battery Charge Alarm",     "Alerts at 20%, 80%, 90% or 100% charge to help your battery last longer.", MarkStyle.Alarm, "/apps/battery-charge-alarm"),
            new LanmelioApp("inspector", "Used Laptop Inspector",    "Check a used laptop before you buy or sell it.",                    MarkStyle.Inspector,   "/apps/used-laptop-inspector"),
            new LanmelioApp("upgrade",   "Upgrade Advisor",          "Which RAM and SSD fit your PC, and is it ready for Windows 11.",    MarkStyle.Upgrade,     "/apps/upgrade-advisor"),
            new LanmelioApp("disk",      "Disk Health",              "SSD and hard drive health, wear and failure warnings.",             MarkStyle.Disk,        "/apps/disk-health"),
            new LanmelioApp("power",     "Power Planner",            "How long your laptop runs on a power bank or power station.",       MarkStyle.Power,       "/apps/power-planner"),
            new LanmelioApp("cool",      "Cool Check",               "Overheating and thermal throttling test for laptops.",              MarkStyle.Cool,        "/apps/cool-check"),
            new LanmelioApp("sysinfo",   "System Info",              "Every spec of your PC plus a live hardware monitor.",               MarkStyle.SystemInfo,  "/apps/system-info"),
            new LanmelioApp("benchmark", "Benchmark",                "CPU, memory and disk speed tests with clear scores.",               MarkStyle.Benchmark,   "/apps/benchmark"),
            new LanmelioApp("display",   "Display Tester",           "Dead pixels, backlight bleed, colors and motion tests.",            MarkStyle.Display,     "/apps/display-tester"),
            new LanmelioApp("wifi",      "WiFi Analyzer",            "Wi-Fi networks, channels and signal strength.",                     MarkStyle.Wifi,        "/apps/wifi-analyzer"),
            new LanmelioApp("usb",       "USB Analyzer",             "USB ports, devices, speeds and power at a glance.",                 MarkStyle.Usb,         "/apps/usb-analyzer"),
            new LanmelioApp("space",     "Disk Space Analyzer",      "Find what fills your drive: big files, folders and duplicates.",    MarkStyle.Space,       "/apps/disk-space-analyzer"),
            new LanmelioApp("drivers",   "Driver Inspector",         "Unknown devices, hardware IDs and driver details.",                 MarkStyle.Drivers,     "/apps/driver-inspector"),
            new LanmelioApp("crash",     "Crash Analyzer",           "Why Windows crashed: blue screens explained in plain words.",       MarkStyle.Crash,       "/apps/crash-analyzer"),
            new LanmelioApp("input",     "Keyboard & Mouse Tester",  "Test every key, double clicks and mouse polling rate.",             MarkStyle.Input,       "/apps/keyboard-mouse-tester"),
        };
    }
}
