/*
 * Runs the disk-space window. The constructor builds every card up front in layout order and hides
 * all but a waiting message. OnLoad then lists the drives on a pool thread. A drive's Scan button
 * or the header's folder button starts StartScan, whose finished tree goes through ShowTree.
 * ShowTree fills the result cards and starts measuring quick wins, while the duplicate search
 * waits until it is asked for. The fields tree, scanner and finder are the shared state: callbacks
 * check them to drop stale results, and the 250 ms ticker polls the two workers. Remove is the
 * only path that deletes anything, and it refreshes every card that shows the tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Space
{
    // The program's window: a header, then one page of cards that scrolls. The cards are
    // laid out by their Span in rows of 12 where the window is wide, one under another
    // where it is narrow. Everything slow (listing drives, the scan, the quick wins, the
    // duplicate search) runs off the UI thread and hands its result back here.
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// True only when the first argument is exactly --demo. Drives, the tree, quick wins and
        /// duplicate groups then come from DemoData instead of this PC.
        /// </summary>
        private readonly bool demo;
        /// <summary>
        /// The second argument in demo mode names the staged picture that ShowPreview opens: hover,
        /// installers or duplicates. Any other value opens nothing.
        /// </summary>
        private readonly string preview;
        private readonly Theme theme;
        private readonly Bitmap mark;
        private readonly Header header;
        private readonly ScrollHost host;
        private readonly PageSurface page;
        /// <summary>
        /// Order of adding is order of layout, because Arrange walks this list and fills rows from
        /// it.
        /// </summary>
        private readonly List<CardBase> cards = new List<CardBase>();
        private readonly HashSet<CardBase> hidden = new HashSet<CardBase>();

        private readonly MessageCard waiting;
        private readonly ItemsCard drivesCard;
        private readonly ProgressCard scanProgress;
        private readonly NoticeCard scanNotice;
        private readonly NoticeCard actionNotice;
        private readonly TreemapCard map;
        private readonly KeyValueCard scanCard;
        private readonly ScoreCard driveCard;
        private readonly CtaCard upgradeCard;
        private readonly ChartCard typesCard;
        private readonly ItemsCard quickCard;
        private readonly ItemsCard foldersCard;
        private readonly ItemsCard filesCard;
        private readonly ProgressCard dupProgress;
        private readonly ItemsCard dupCard;
        /// <summary>
        /// Polls the running scan and duplicate search on the UI thread. UpdateProgress stops it
        /// once neither is running.
        /// </summary>
        private readonly System.Windows.Forms.Timer ticker;

        /// <summary>
        /// ShowDrives replaces this list whole. DriveOf looks up scanned drives here.
        /// </summary>
        private List<DriveSummary> drives = new List<DriveSummary>();
        /// <summary>
        /// Looked up by the first character of a drive letter, ignoring case. ListDrives replaces
        /// it with the table it finds.
        /// </summary>
        private Dictionary<string, DiskSpec> specs = new Dictionary<string, DiskSpec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tree on show, null until the first scan or the demo finishes. Async callbacks
        /// compare against it so that results for a tree replaced since are dropped.
        /// </summary>
        private ScanTree tree;
        /// <summary>
        /// Set exactly while a scan runs. StartScan ignores new requests while it is set, and the
        /// scan's callback clears it.
        /// </summary>
        private Scanner scanner;
        private string scanRoot;
        /// <summary>
        /// Null for a folder scan, in which case the scan progress has no fraction.
        /// </summary>
        private DriveSummary scanDrive;
        private DuplicateFinder finder;
        /// <summary>
        /// The last complete duplicate search for the current tree. It is null before any search,
        /// after a stopped one and after a new tree is shown. DuplicatesDialog reads it.
        /// </summary>
        private List<DupGroup> dupGroups;
        /// <summary>
        /// Kept so the previous menu can be disposed when the next one opens, or when the window is
        /// disposed.
        /// </summary>
        private ContextMenuStrip menu;

        public MainWindow(string[] args)
        {
            // Example: args {"--demo", "hover"} give demo true and preview "hover", while
            // {"hover"} alone gives neither.
            demo = args.Length > 0 && args[0] == "--demo";
            preview = demo && args.Length > 1 ? args[1] : null;
            int dpi;
            // The screen DPI is read from the desktop's device context and feeds every theme.S
            // scale. AutoScaleMode is turned off below so WinForms does not scale a second time.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = (int)Math.Round(g.DpiX);
            theme = new Theme(dpi);

            Text = AppInfo.Name + (demo ? " (demo)" : "");
            AutoScaleMode = AutoScaleMode.None;
            Font = theme.Body;
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(theme.S(1240), theme.S(880));
            MinimumSize = new Size(theme.S(640), theme.S(480));
            mark = Ui.MarkBitmap(MarkStyle.Space, theme.S(32));
            Icon = Icon.FromHandle(mark.GetHicon());

            // Outside the demo, the tagline comes from the catalogue entry whose Slug matches this
            // app's Slug.
            header = new Header(theme, mark, demo ? "Demo: a made-up drive, nothing on this PC is read or changed" : LanmelioApps.All.First(a => a.Slug == AppInfo.Slug).Tagline);
            header.ScanFolder.Click += delegate { ScanFolder(); };
            page = new PageSurface { Footer = AppInfo.Name + " " + AppInfo.Version, FooterFont = theme.Small };
            // The host calls Arrange with the content width, both to place the cards and to learn
            // how tall the page is.
            host = new ScrollHost(theme) { Dock = DockStyle.Fill, Arrange = Arrange };
            host.SetContent(page);
            // The header is added after the host. Docked to the top, it takes its band first and
            // the filled host takes the rest.
            Controls.Add(host);
            Controls.Add(header);

            waiting = Add(new MessageCard(theme));
            waiting.Set(Tone.Info, "Looking for drives…", "Reading what each drive is can take a few seconds.", true);
            drivesCard = Add(new ItemsCard(theme, "Drives"));
            scanProgress = Add(new ProgressCard(theme, "Scan"));
            // Stop only asks the scanner to end. The scan's callback still runs and shows whatever
            // tree Run returned, which ShowTree marks as partial.
            scanProgress.AddAction("Stop", ButtonKind.Secondary, null, delegate { if (scanner != null) scanner.Stop(); });
            scanNotice = Add(new NoticeCard(theme));
            actionNotice = Add(new NoticeCard(theme));
            map = Add(new TreemapCard(theme));
            // The treemap reports clicks by tree index, and these handlers turn the index into a
            // path.
            map.ItemMenu = ShowItemMenu;
            map.FileDoubleClick = f => Reveal(tree.FilePath(f), false);
            scanCard = Add(new KeyValueCard(theme, "Scan") { Span = 9 });
            driveCard = Add(new ScoreCard(theme, "Drive"));
            upgradeCard = Add(new CtaCard(theme));
            typesCard = Add(new ChartCard(theme, "Space by type") { Kind = ChartKind.Bars, YUnit = " GB", EmptyText = "No files." });
            quickCard = Add(new ItemsCard(theme, "Quick wins") { Span = 6 });
            foldersCard = Add(new ItemsCard(theme, "Largest folders") { Span = 6, EmptyText = "No folders." });
            filesCard = Add(new ItemsCard(theme, "Largest files") { Span = 6, EmptyText = "No files." });
            dupProgress = Add(new ProgressCard(theme, "Duplicate files"));
            dupProgress.AddAction("Stop", ButtonKind.Secondary, null, delegate { if (finder != null) finder.Stop(); });
            dupCard = Add(new ItemsCard(theme, "Duplicate files") { Span = 6 });
            Add(new ToolsCard(theme, this));
            // Every card except the waiting message starts hidden. ShowDrives, StartScan,
            // FindDuplicates and ShowTree reveal cards as results arrive. The tools card is never
            // hidden.
            foreach (CardBase c in new CardBase[] { drivesCard, scanProgress, scanNotice, actionNotice, map, scanCard, driveCard,
                                                    upgradeCard, typesCard, quickCard, foldersCard, filesCard, dupProgress, dupCard })
                Toggle(c, false);

            ticker = new System.Windows.Forms.Timer { Interval = 250 };
            ticker.Tick += delegate { UpdateProgress(); };

            // The demo opens on its results at once, the same way a finished scan shows.
            if (demo) ShowTree(DemoData.Build());
        }

        internal ScanTree Tree { get { return tree; } }

        /// <summary>
        /// Registers a card both for layout and as a child of the page, then returns it so it can
        /// be stored in its field in one line.
        /// </summary>
        private T Add<T>(T card) where T : CardBase
        {
            cards.Add(card);
            page.Controls.Add(card);
            return card;
        }

        // Visible is false on every control until the window shows, so the page keeps its own
        // list of what is hidden.
        private void Toggle(CardBase card, bool on)
        {
            card.Visible = on;
            if (on) hidden.Remove(card); else hidden.Add(card);
        }

        /// <summary>
        /// Called after any card is shown, hidden or refilled, so that rows and heights are
        /// recomputed and the footer is repainted.
        /// </summary>
        private void Relayout()
        {
            host.Relayout();
            page.Invalidate();
        }

        /// <summary>
        /// Packs visible cards greedily into rows of 12 spans, in list order, and returns the full
        /// page height. Example, if S(n) is n: a width of 1000 gives an inner width of 960, which
        /// counts as wide. Spans 9 then 6 close the first row, because 15 exceeds 12. On a narrow
        /// page every card counts as 12 spans, so each card sits alone.
        /// </summary>
        private int Arrange(int width)
        {
            int pad = theme.S(20), gap = theme.S(16), inner = width - pad * 2;
            bool wide = inner >= theme.S(900);
            int y = pad, spans = 0;
            var row = new List<CardBase>();
            foreach (CardBase c in cards)
            {
                if (hidden.Contains(c)) continue;
                // Span is clamped into 1..12, so a card with a zero or oversized span still fits a
                // row.
                int span = wide ? Math.Max(1, Math.Min(12, c.Span)) : 12;
                // A card that would overflow the row first closes the current row. The next row
                // starts one gap below the tallest card.
                if (spans + span > 12) { y = PlaceRow(row, y, pad, inner, gap, wide) + gap; row.Clear(); spans = 0; }
                row.Add(c);
                spans += span;
            }
            if (row.Count > 0) y = PlaceRow(row, y, pad, inner, gap, wide) + gap;
            page.FooterTop = y + theme.S(4);
            // The height includes one line of small footer text plus bottom padding, so the scroll
            // range reaches the footer.
            return page.FooterTop + Ui.Measure("Ag", theme.Small).Height + pad;
        }

        // A row shares its width by the cards' spans, and every card in it takes the row's height.
        private int PlaceRow(List<CardBase> row, int y, int left, int inner, int gap, bool wide)
        {
            // Widths are divided by the row's own span total rather than by 12, so a row holding
            // fewer than 12 spans still fills the full width.
            int total = row.Sum(c => wide ? Math.Max(1, Math.Min(12, c.Span)) : 12);
            int avail = inner - gap * (row.Count - 1);
            var widths = new int[row.Count];
            int height = 0, used = 0;
            for (int i = 0; i < row.Count; i++)
            {
                int span = wide ? Math.Max(1, Math.Min(12, row[i].Span)) : 12;
                // The last card takes whatever is left, so integer rounding never leaves a gap at
                // the right. Example: spans 6 and 6 with avail 941 give 941*6/12 = 470, and then
                // 471 for the last card.
                widths[i] = i == row.Count - 1 ? avail - used : avail * span / total;
                used += widths[i];
                // Each card is measured at its final width, and the tallest card sets the height
                // the whole row shares.
                height = Math.Max(height, row[i].MeasureHeight(widths[i]));
            }
            int x = left;
            for (int i = 0; i < row.Count; i++)
            {
                row[i].SetBounds(x, y, widths[i], height);
                x += widths[i] + gap;
            }
            return y + height;
        }

        // Runs work on a pool thread and hands its result, or its error, back to the UI thread.
        private void RunOff<T>(Func<T> work, Action<T, Exception> done)
        {
            // The done callback always runs on the UI thread, with either a result or an error.
            // Callers still check tree or scanner there, because the window may have moved on
            // meanwhile.
            ThreadPool.QueueUserWorkItem(delegate
            {
                T result = default(T);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                // BeginInvoke posts the callback to the UI thread's queue without waiting, so the
                // pool thread finishes straight away.
                try { BeginInvoke((MethodInvoker)delegate { done(result, error); }); }
                catch (InvalidOperationException) { }   // the window has closed meanwhile
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The form has a handle by now, which BeginInvoke in RunOff needs in order to post the
            // listing back.
            RunOff(ListDrives, ShowDrives);
            Relayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Previews wait until the window is visible so that a preview dialog has a shown
            // owner.
            ShowPreview();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Both workers are asked to stop so pool threads do not keep reading the disk after
            // the window is gone. Their callbacks then fail to post and are dropped.
            if (scanner != null) scanner.Stop();
            if (finder != null) finder.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ticker.Dispose();
                if (menu != null) menu.Dispose();
                theme.Dispose();
                mark.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- drives ----------

        private List<DriveSummary> ListDrives()
        {
            // Runs on a pool thread. A drive takes its Media from the spec keyed by the first
            // character of its letter, and only when that spec has a Media.
            if (demo) return DemoData.Drives();
            List<DriveSummary> list = Drives.List();
            Dictionary<string, DiskSpec> found = Drives.Specs();
            foreach (DriveSummary d in list)
            {
                DiskSpec s;
                if (found.TryGetValue(d.Letter.Substring(0, 1), out s) && s.Media != null) d.Media = s.Media;
            }
            // The whole table is kept because ShowUpgrade also wants the interface and form of
            // each drive.
            specs = found;
            return list;
        }

        private void ShowDrives(List<DriveSummary> list, Exception error)
        {
            // Runs on the UI thread with either the listing or its error. In both cases the
            // waiting message gives way to the drives card.
            Toggle(waiting, false);
            Toggle(drivesCard, true);
            if (error != null)
            {
                drivesCard.SetItems(new[] { new Item(Tone.Warn, "The drives could not be listed",
                    error.Message + " You can still scan a folder.") });
            }
            else
            {
                drives = list;
                drivesCard.EmptyText = "No drives found. You can still scan a folder.";
                drivesCard.SetItems(list.Select(DriveItem));
                // The suggestion names the drive's media, which only the listing knows.
                if (tree != null) ShowUpgrade(tree);
            }
            Relayout();
        }

        private Item DriveItem(DriveSummary d)
        {
            // Example: an unlabelled drive C: that is 80% used is titled "Drive (C:)" and gets a
            // Warn tone from FullTone.
            string name = (string.IsNullOrEmpty(d.Label) ? "Drive" : d.Label) + " (" + d.Letter + ")";
            string detail = Fmt.Bytes(d.Free) + " free of " + Fmt.Bytes(d.Total) + " · " + d.Format
                + (string.IsNullOrEmpty(d.Media) ? "" : " · " + d.Media);
            var item = new Item(FullTone(d.UsedFraction), name, detail) { Value = Fmt.Percent(d.UsedFraction, 0) + " full" };
            if (d.IsSystem) item.Chip("System drive", Tone.Info);
            // The delegate captures d, so each item's Scan button scans its own root and passes
            // its drive along for the progress fraction.
            return item.WithAction("Scan", null, delegate { StartScan(d.Root, d); });
        }

        private static Tone FullTone(double used)
        {
            // A used fraction of 0.9 and up gives Bad, 0.75 up to 0.9 gives Warn, and anything
            // lower gives Good. For example, 0.8 gives Warn.
            return used >= 0.9 ? Tone.Bad : used >= 0.75 ? Tone.Warn : Tone.Good;
        }

        private DriveSummary DriveOf(ScanTree t)
        {
            // Returns null for a tree with no drive name, or when the listing has no letter that
            // matches ignoring case, for example before the listing arrives.
            if (string.IsNullOrEmpty(t.DriveName)) return null;
            return drives.FirstOrDefault(d => string.Equals(d.Letter, t.DriveName, StringComparison.OrdinalIgnoreCase));
        }

        // ---------- the scan ----------

        private void ScanFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose the folder to scan.", ShowNewFolderButton = false })
                if (dlg.ShowDialog(this) == DialogResult.OK) StartScan(dlg.SelectedPath, null);
        }

        internal void StartScan(string root, DriveSummary drive)
        {
            // Only one scan runs at a time, so a Scan click during a scan does nothing.
            if (scanner != null) return;
            if (demo)
            {
                // The demo has a single made-up drive, so only a Scan on C: shows the demo tree
                // again.
                if (drive != null && drive.Letter == "C:") ShowTree(DemoData.Build());
                else Say(Tone.Info, "Demo mode has made-up data for drive C: only.");
                return;
            }
            scanner = new Scanner();
            scanRoot = root;
            scanDrive = drive;
            // The work delegate uses this local copy rather than the field, which the callback
            // sets back to null.
            Scanner s = scanner;
            Toggle(scanProgress, true);
            UpdateProgress();
            ticker.Start();
            Relayout();
            RunOff(delegate
            {
                // Uses at least four workers, and more on machines with more processors.
                ScanTree t = s.Run(root, Math.Max(4, Environment.ProcessorCount));
                // Looking the drive up from the path lets a folder scan that sits on a drive still
                // fill the drive card. DriveTotal stays unset when no drive matches.
                DriveSummary d = Drives.ForPath(root);
                if (d != null) { t.DriveTotal = d.Total; t.DriveFree = d.Free; t.DriveName = d.Letter; }
                return t;
            }, delegate(ScanTree t, Exception error)
            {
                // Clearing scanner both allows a new scan and lets UpdateProgress stop the ticker.
                scanner = null;
                Toggle(scanProgress, false);
                if (error != null) Say(Tone.Bad, "The scan of " + root + " failed: " + error.Message);
                else ShowTree(t);
                Relayout();
            });
        }

        private void UpdateProgress()
        {
            // Each worker is copied once into a local, so a callback that clears the field between
            // ticks cannot change it halfway through this method.
            Scanner s = scanner;
            if (s != null)
            {
                // The fraction of the drive's used bytes scanned so far, capped at 1. Example: 30
                // GB read of 120 GB used gives 0.25. It is -1 for a folder scan or a drive that
                // reports nothing used.
                double fraction = scanDrive != null && scanDrive.Used > 0 ? Math.Min(1, (double)s.Bytes / scanDrive.Used) : -1;
                scanProgress.Set("Scanning " + scanRoot + "…",
                    Fmt.Plural(s.Files, "file", "files") + " · " + Fmt.Bytes(s.Bytes) + " · " + Fmt.Plural(s.Folders, "folder", "folders")
                    + " · " + Duration(s.Elapsed) + "\r\n" + Win32.ShortForm(s.Current ?? scanRoot), fraction, Tone.Info);
            }
            DuplicateFinder f = finder;
            if (f != null)
            {
                string[] phases = { "Grouping files by size…", "Comparing the first 64 KB…", "Comparing whole files…" };
                // Phase is clamped into 0..2, so it always indexes one of the three labels.
                int phase = Math.Max(0, Math.Min(2, f.Phase));
                long total = f.Total;
                // Phase 1 counts files and phase 2 counts bytes, while phase 0 shows no count. A
                // fraction is shown only after phase 0 and with a positive Total.
                string done = phase == 1 ? Fmt.N(f.Done, 0) + " of " + Fmt.Plural(total, "file", "files")
                            : phase == 2 ? Fmt.Bytes(f.Done) + " of " + Fmt.Bytes(total) : "";
                dupProgress.Set(phases[phase], Fmt.Plural(f.Candidates, "file has", "files have") + " a twin in size"
                    + (done.Length > 0 ? " · " + done : ""), phase > 0 && total > 0 ? (double)f.Done / total : -1, Tone.Info);
            }
            if (s == null && f == null) ticker.Stop();
        }

        /// <summary>
        /// Example: 42.25 s reads "42.3 s" and 125 s reads "2 min 5 s". The short form uses the
        /// invariant culture, so its decimal point is always a dot.
        /// </summary>
        private static string Duration(TimeSpan t)
        {
            if (t.TotalSeconds < 60) return t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
            return (int)t.TotalMinutes + " min " + t.Seconds + " s";
        }

        // Every tree shown goes through here: a finished scan, a stopped one and the demo.
        internal void ShowTree(ScanTree t)
        {
            // Resets any duplicate results, because they belong to the previous tree.
            tree = t;
            dupGroups = null;
            long used = t.DriveTotal - t.DriveFree;
            // For a whole drive, the treemap is also given the used space the scan did not find:
            // used minus what the scan allocated, floored at 0. Example: 100 GB used and 92 GB
            // allocated give 8 GB. Folder scans pass 0.
            map.SetTree(t, t.IsDriveRoot && t.DriveTotal > 0 ? Math.Max(0, used - t.TotalAlloc) : 0);
            foreach (CardBase c in new CardBase[] { map, scanCard, typesCard, quickCard, foldersCard, filesCard, dupCard }) Toggle(c, true);
            // A notice left from an earlier action would describe the old tree, so it is hidden.
            Toggle(actionNotice, false);

            var parts = new List<string>();
            if (t.Partial) parts.Add("The scan was stopped, so some folders were not opened and the totals are lower than what is really there.");
            if (t.Unreadable > 0) parts.Add(Fmt.Plural(t.Unreadable, "folder", "folders") + " could not be read, so what is in them is not counted.");
            if (parts.Count > 0) scanNotice.Set(Tone.Warn, string.Join(" ", parts), null, null);
            Toggle(scanNotice, parts.Count > 0);

            Toggle(driveCard, t.DriveTotal > 0);
            if (t.DriveTotal > 0)
            {
                // A negative used amount is floored at 0. The fraction times 100 is the score.
                double full = (double)Math.Max(0, used) / t.DriveTotal;
                Tone tone = FullTone(full);
                driveCard.Title = "Drive " + t.DriveName;
                driveCard.Set(full * 100, Fmt.Percent(full, 0),
                    tone == Tone.Bad ? "Almost full" : tone == Tone.Warn ? "Getting full" : "Plenty of room", tone,
                    Fmt.Bytes(t.DriveFree) + " free of " + Fmt.Bytes(t.DriveTotal));
            }
            ShowUpgrade(t);
            dupCard.SetItems(new[] { new Item(Tone.Info, "Find files stored more than once",
                "The search reads the files, so it starts when you ask. Files under 1 MB and system folders are left out.")
                .WithAction("Find duplicates", null, FindDuplicates) });
            // Quick wins are measured before ShowResults so their card shows its placeholder
            // straight away.
            MeasureQuickWins();
            ShowResults();
        }

        // The cards that follow the tree's totals, again after every removal.
        private void ShowResults()
        {
            ScanTree t = tree;
            long smallSize = 0, smallCount = 0;
            // Only live folders are summed, so small files inside removed folders drop out of the
            // total.
            for (int d = 0; d < t.DirCount; d++)
                if (t.DirAlive(d)) { smallSize += t.DSmallSize[d]; smallCount += t.DSmallCount[d]; }
            scanCard.Clear();
            scanCard.Add("Scanned", t.RootPath);
            scanCard.Add("Size", Fmt.Bytes(t.TotalSize));
            scanCard.Add("On disk", Fmt.Bytes(t.TotalAlloc));
            scanCard.Add("Files", Fmt.N(t.TotalFiles, 0));
            scanCard.Add("Folders", Fmt.N(t.TotalDirs, 0));
            scanCard.Add("Time taken", Duration(t.Elapsed));
            scanCard.Add("Could not be read", Fmt.Plural(t.Unreadable, "folder", "folders"), t.Unreadable > 0 ? Tone.Warn : Tone.Neutral);
            scanCard.Add("Links skipped", Fmt.N(t.SkippedLinks, 0));
            scanCard.Add("Small files", Fmt.Plural(smallCount, "file", "files") + " under " + Fmt.Bytes(t.FileThreshold) + ", "
                + Fmt.Bytes(smallSize) + ", counted in their folder's total only");

            var values = new List<double>();
            var labels = new List<string>();
            for (int c = 0; c < Cat.Count; c++)
            {
                if (t.CatCount[c] <= 0) continue;
                // Sizes are in decimal gigabytes to match the chart's GB unit. Categories with no
                // files were skipped above, so they get no bar.
                values.Add(t.CatSize[c] / 1e9);
                labels.Add(Cat.Short[c]);
            }
            typesCard.SetData(new[] { new ChartSeries("Space", Palette.Indigo, values) }, labels);

            foldersCard.SetItems(t.TopFolders(10).Select(d =>
                new Item(Tone.Info, t.DName[d], t.RelPath(d)) { Glyph = Cat.FolderGlyph, Value = Fmt.Bytes(t.DSize[d]) }
                    .WithAction("Open", null, delegate { map.ShowDir(d); host.ScrollToTop(); })));
            filesCard.SetItems(t.TopFiles(10).Select(f =>
            {
                DateTime changed = TreemapCard.TimeOf(t.FTime[f]);
                // When TimeOf gives MinValue, the file has no usable time and the changed date is
                // left off.
                string when = changed > DateTime.MinValue ? " · changed " + changed.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "";
                return new Item(Tone.Info, t.FName[f], t.DirPath(t.FDir[f]) + when) { Glyph = Cat.Glyphs[t.FCat[f]], Value = Fmt.Bytes(t.FSize[f]) }
                    .WithAction("Show in File Explorer", null, delegate { Reveal(t.FilePath(f), false); });
            }));
            Relayout();
        }

        // ---------- the upgrade suggestion ----------

        private void ShowUpgrade(ScanTree t)
        {
            // Only whole-drive scans with a known size get a suggestion. The drive's size is
            // rounded to a standard size, and the next size up is offered.
            bool show = t.IsDriveRoot && t.DriveTotal > 0;
            int size = show ? Drives.RoundToStandard(t.DriveTotal) : 0;
            int next = Drives.NextSize(size + 1);
            // Past the largest standard size there is nothing to grow to.
            show = show && next > size;
            Toggle(upgradeCard, show);
            if (!show) return;
            DriveSummary d = DriveOf(t);
            DiskSpec spec;
            // The spec table is keyed by the first character of the letter, as in ListDrives. A
            // missing spec leaves spec null, and only the media is named.
            specs.TryGetValue(t.DriveName.Substring(0, 1), out spec);
            // Media falls back to the plain word drive when the listing has not arrived or names
            // no media.
            string media = d != null && !string.IsNullOrEmpty(d.Media) ? d.Media : "drive";
            var known = new List<string>();
            if (spec != null && spec.Interface != null) known.Add(spec.Interface);
            if (spec != null && spec.Form != null) known.Add(spec.Form);
            upgradeCard.Set("Room to grow: " + t.DriveName + " as a " + next + " GB drive",
                t.DriveName + " is a " + size + " GB " + media + (known.Count > 0 ? " (" + string.Join(", ", known) + ")" : "")
                + ". The next size up is " + next + " GB. The Upgrade Advisor shows which drives fit this PC.",
                "See drives that fit", null);
            LanmelioApp advisor = LanmelioApps.All.First(a => a.Slug == "upgrade");
            // The action opens the advisor's page on the site. The advisor is found in the
            // catalogue by the slug upgrade.
            upgradeCard.PrimaryAction = delegate { Links.Open(this, AppInfo.SiteUrl(advisor.SitePath)); };
        }

        // ---------- quick wins ----------

        private void MeasureQuickWins()
        {
            ScanTree t = tree;
            // A demo tree gets its made-up figures at once, without a pool thread.
            if (t.IsDemo) { ShowQuickWins(DemoData.QuickWins(t), null); return; }
            quickCard.SetItems(new[] { new Item(Tone.Info, "Measuring Temp, the Recycle Bin and Downloads…", null) { Running = true } });
            // The callback checks tree == t, so a result measured for a tree replaced since is
            // dropped.
            RunOff(QuickWins.Measure, delegate(QuickWinsResult r, Exception error) { if (tree == t) ShowQuickWins(r, error); });
        }

        private void ShowQuickWins(QuickWinsResult r, Exception error)
        {
            if (error != null)
            {
                // A failure replaces the whole card with a single warning.
                quickCard.SetItems(new[] { new Item(Tone.Warn, "The quick wins could not be measured", error.Message) });
                Relayout();
                return;
            }
            var items = new List<Item>();
            items.Add(Measured("Temporary files", r.TempBytes, Fmt.Plural(r.TempFiles, "file", "files") + " in the Temp folders"));
            items.Add(Measured("Recycle Bin", r.RecycleBytes, Fmt.Plural(r.RecycleItems, "item", "items") + "; empty it to get the space back"));
            Item downloads = Measured("Downloads", r.DownloadsBytes, Fmt.Plural(r.DownloadsFiles, "file", "files") + ", with "
                + Fmt.Plural(r.Installers.Count, "installer", "installers") + " older than " + QuickWins.InstallerAgeDays + " days ("
                + Fmt.Bytes(r.InstallerBytes) + ")");
            // Only the presence of old installers gives Downloads a Warn tone and a Review action.
            if (r.Installers.Count > 0)
            {
                downloads.Tone = Tone.Warn;
                downloads.WithAction("Review", null, delegate { Review(InstallersDialog(r)); });
            }
            items.Add(downloads);
            quickCard.SetItems(items);
            Relayout();
        }

        // -1 means the amount could not be measured.
        private static Item Measured(string title, long bytes, string detail)
        {
            // Example: bytes of -1 shows the value as a dash with "Could not be measured.",
            // whatever detail was passed.
            return new Item(Tone.Info, title, bytes < 0 ? "Could not be measured." : detail) { Value = bytes < 0 ? "—" : Fmt.Bytes(bytes) };
        }

        private PickDialog InstallersDialog(QuickWinsResult r)
        {
            return new PickDialog(theme, "Old installers in Downloads",
                "These installers in Downloads are older than " + QuickWins.InstallerAgeDays + " days. The apps they installed stay installed; "
                + "you only need an installer again to reinstall. Tick the ones to move to the Recycle Bin.",
                r.Installers, false, 0);
        }

        // ---------- duplicates ----------

        internal void FindDuplicates()
        {
            ScanTree t = tree;
            // A demo tree gets ready-made groups at once. Otherwise one search at a time runs on a
            // pool thread against the tree shown when it began.
            if (t.IsDemo) { ShowGroups(DuplicateFinder.DemoGroups(t), false); return; }
            if (finder != null) return;
            DuplicateFinder f = finder = new DuplicateFinder();
            Toggle(dupProgress, true);
            UpdateProgress();
            ticker.Start();
            Relayout();
            RunOff(() => f.Run(t), delegate(List<DupGroup> groups, Exception error)
            {
                finder = null;
                Toggle(dupProgress, false);
                // A search whose tree has been replaced is thrown away, though its progress card
                // still closes.
                if (tree != t) { Relayout(); return; }
                if (error != null) dupCard.SetItems(new[] { new Item(Tone.Bad, "The search failed", error.Message) });
                else ShowGroups(groups, f.Cancelled);
                Relayout();
            });
        }

        private void ShowGroups(List<DupGroup> groups, bool stopped)
        {
            var items = new List<Item>();
            // The groups are kept for DuplicatesDialog only when the search finished.
            dupGroups = stopped ? null : groups;
            if (stopped)
                items.Add(new Item(Tone.Warn, "The search was stopped", "No sets were kept. Search again to see them.")
                    .WithAction("Find duplicates", null, FindDuplicates));
            else if (groups.Count == 0)
                items.Add(new Item(Tone.Good, "No duplicates found", "No two files of 1 MB or more have the same content."));
            else
            {
                items.Add(new Item(Tone.Warn, Fmt.Plural(groups.Count, "set", "sets") + " of identical files",
                    "Keeping one copy of each and removing the rest would free this much.") { Value = Fmt.Bytes(groups.Sum(g => g.Wasted)) });
                for (int i = 0; i < groups.Count && i < 8; i++)
                {
                    DupGroup g = groups[i];
                    // set is a fresh local in each pass, so each Review opens its own set. A
                    // delegate that captured i would see its final value. Sets count from 1,
                    // matching Group in DuplicatesDialog.
                    int f = g.Files[0], set = i + 1;
                    items.Add(new Item(Tone.Info, tree.FName[f], Fmt.Plural(g.Files.Count, "copy", "copies") + " of " + Fmt.Bytes(g.Size)
                        + ", " + Fmt.Bytes(g.Wasted) + " wasted") { Glyph = Cat.Glyphs[tree.FCat[f]], Value = Fmt.Bytes(g.Wasted) }
                        .WithAction("Review", null, delegate { Review(DuplicatesDialog(set)); }));
                }
            }
            dupCard.SetItems(items);
            Relayout();
        }

        private PickDialog DuplicatesDialog(int focusGroup)
        {
            var files = new List<PickFile>();
            // Flattens every group into one list. Each file is tagged with its 1-based group and
            // its tree index, so Remove can find it in the tree without a path lookup.
            for (int i = 0; i < dupGroups.Count; i++)
                foreach (int f in dupGroups[i].Files)
                    files.Add(new PickFile { Path = tree.FilePath(f), Name = tree.FName[f], Folder = tree.DirPath(tree.FDir[f]),
                        Size = tree.FSize[f], Modified = TreemapCard.TimeOf(tree.FTime[f]), Group = i + 1, TreeIndex = f });
            return new PickDialog(theme, "Duplicate files",
                "Each set holds files with the same content. Tick the copies to move to the Recycle Bin; one copy of each set always stays.",
                files, true, focusGroup);
        }

        // ---------- acting on files ----------

        private void Review(PickDialog dlg)
        {
            // The dialog is disposed whatever the answer. Only OK acts, and it acts on the files
            // ticked.
            using (dlg)
                if (dlg.ShowDialog(this) == DialogResult.OK) Remove(dlg.Chosen);
        }

        private void ShowItemMenu(bool isFile, int index, Point screen)
        {
            // A fresh menu is built for each click, for the file or folder under the pointer.
            if (menu != null) menu.Dispose();
            menu = new ContextMenuStrip();
            string path = isFile ? tree.FilePath(index) : tree.DirPath(index);
            var item = new PickFile { Path = path, Name = isFile ? tree.FName[index] : tree.DName[index],
                Size = isFile ? tree.FSize[index] : tree.DSize[index], TreeIndex = isFile ? index : -1 };
            if (!isFile) menu.Items.Add("Open", null, delegate { map.ShowDir(index); });
            menu.Items.Add("Show in File Explorer", null, delegate { Reveal(path, !isFile); });
            menu.Items.Add("Move to Recycle Bin…", null, delegate { Remove(new List<PickFile> { item }); });
            menu.Show(screen);
        }

        private void Reveal(string path, bool isFolder)
        {
            try { Win32.Reveal(path, isFolder); }
            catch (System.ComponentModel.Win32Exception ex) { Say(Tone.Bad, "File Explorer could not be opened: " + ex.Message); }
        }

        // The one way anything leaves: Safety rules each path, a live removal goes to the Recycle
        // Bin, a demo removal only leaves the tree, and every card that shows the tree follows.
        internal void Remove(List<PickFile> chosen)
        {
            // go collects what will be recycled. refused collects one line per item that stays,
            // for the closing notice.
            var go = new List<PickFile>();
            var refused = new List<string>();
            foreach (PickFile p in chosen)
            {
                string reason;
                // Block refuses an item outright. Warn asks first with No as the default button,
                // so pressing Enter keeps the file.
                Risk risk = Safety.Check(p.Path, tree.IsDemo, out reason);
                if (risk == Risk.Block) { refused.Add(p.Name + ": " + reason); continue; }
                if (risk == Risk.Warn && MessageBox.Show(this, p.Path + "\r\n\r\n" + reason + "\r\n\r\nMove it to the Recycle Bin anyway?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    refused.Add(p.Name + ": kept, as you chose.");
                    continue;
                }
                go.Add(p);
            }
            // Demo removals, and an empty list, count every path as gone. Otherwise only the paths
            // Win32.Recycle returns count as removed.
            List<string> gone = tree.IsDemo || go.Count == 0 ? go.Select(p => p.Path).ToList() : Win32.Recycle(go.Select(p => p.Path).ToList());
            int count = 0;
            long freed = 0;
            foreach (PickFile p in go)
            {
                // A path that is still on disk is reported and is not counted.
                if (!gone.Contains(p.Path)) { refused.Add(p.Name + ": it is still there."); continue; }
                int d = -1, f = p.TreeIndex;
                // Freed bytes come from the tree while the item is still live in it. Otherwise
                // they come from the size the pick list carried.
                if (f < 0) tree.Locate(p.Path, out d, out f);
                if (f >= 0 && tree.FileAlive(f)) { freed += tree.FSize[f]; tree.RemoveFile(f); }
                else if (d > 0 && tree.DirAlive(d)) { freed += tree.DSize[d]; tree.RemoveDir(d); }
                else freed += p.Size;
                count++;
            }
            if (count > 0)
            {
                // The tree has changed in place, so the map is told to redraw it.
                map.Changed();
                if (dupGroups != null)
                {
                    // Removed files drop out of their sets, and a set left with fewer than two
                    // files vanishes before the card is redrawn.
                    foreach (DupGroup g in dupGroups) g.Files.RemoveAll(f => !tree.FileAlive(f));
                    dupGroups.RemoveAll(g => g.Files.Count < 2);
                    ShowGroups(dupGroups, false);
                }
                // Quick wins are measured again, because removals land in the Recycle Bin, which
                // they report on.
                MeasureQuickWins();
                ShowResults();
            }
            // Example: two items totalling 3 GB read "2 items moved to the Recycle Bin, 3 GB
            // freed.", with "Demo: " in front for a demo tree.
            string text = count > 0 ? (tree.IsDemo ? "Demo: " : "") + Fmt.Plural(count, "item", "items") + " moved to the Recycle Bin, "
                + Fmt.Bytes(freed) + " freed." : "Nothing was removed.";
            if (refused.Count > 0) text += " Not removed: " + string.Join(" ", refused);
            Say(refused.Count > 0 ? Tone.Warn : Tone.Good, text);
        }

        private void Say(Tone tone, string text)
        {
            // The action notice holds only the latest message, so each call replaces the one
            // before.
            actionNotice.Set(tone, text, null, null);
            Toggle(actionNotice, true);
            Relayout();
        }

        // ---------- demo previews ----------

        // Staged pictures of the demo: the map with a tip, or one of the pick lists open with
        // the suggested files ticked.
        private void ShowPreview()
        {
            PickDialog dlg = null;
            if (preview == "hover") { map.PreviewHover = new PointF(0.3f, 0.4f); map.Invalidate(); }
            else if (preview == "installers") dlg = InstallersDialog(DemoData.QuickWins(tree));
            else if (preview == "duplicates")
            {
                // On the demo tree this fills dupGroups at once, which DuplicatesDialog reads on
                // the next line.
                FindDuplicates();
                dlg = DuplicatesDialog(1);
            }
            if (dlg == null) return;
            dlg.Quiet = true;
            // The dialog is shown modeless, so OK is acted on when it closes, not by a ShowDialog
            // result as in Review.
            dlg.FormClosed += delegate { if (dlg.DialogResult == DialogResult.OK) Remove(dlg.Chosen); };
            dlg.Show(this);
            dlg.TickSuggested();
        }

        // The band above the page: the mark, the app's name and the folder scan.
        private sealed class Header : Control
        {
            private readonly Theme theme;
            private readonly Bitmap mark;
            private readonly string tagline;

            public Header(Theme t, Bitmap appMark, string line)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                theme = t;
                mark = appMark;
                tagline = line;
                ScanFolder = new FlatButton(t, "Scan a folder…", ButtonKind.Primary, "\uE8B7") { BackColor = Palette.Card };
                Controls.Add(ScanFolder);
                BackColor = Palette.Card;
                Dock = DockStyle.Top;
                Height = t.S(72);
            }

            public FlatButton ScanFolder { get; private set; }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Keeps the button 20 scaled pixels from the right edge and centered vertically on
                // every resize.
                ScanFolder.Location = new Point(Width - theme.S(20) - ScanFolder.Width, (Height - ScanFolder.Height) / 2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                int x = theme.S(20), size = mark.Width;
                g.DrawImage(mark, x, (Height - size) / 2, size, size);
                x += size + theme.S(12);
                // The text stops 12 scaled pixels before the button so TextFit never draws under
                // it.
                int w = ScanFolder.Left - x - theme.S(12);
                int titleH = Ui.Measure("Ag", theme.AppTitle).Height, lineH = Ui.Measure("Ag", theme.Small).Height;
                // The title and the tagline are centered vertically together as one pair.
                int y = (Height - titleH - lineH) / 2;
                Ui.TextFit(g, AppInfo.Name, theme.AppTitle, Palette.Text, x, y, w);
                Ui.TextFit(g, tagline, theme.Small, Palette.Muted, x, y + titleH, w);
                // A one-pixel border along the bottom row separates the header from the page.
                using (var pen = new Pen(Palette.Border)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}
