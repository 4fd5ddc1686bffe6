/*
 * Builds a fixed, fake scanned system drive for demo mode, plus matching quick-win figures and a
 * drive list. Build first lays out a private tree of Node folders and DFile entries with the
 * helpers D, F, Small, Fill, GameDir and AppDir. Convert then turns that tree into a ScanTree
 * through the recursive Commit. Every random size and age comes from one shared Random that Build
 * re-seeds, so the output depends on the exact order of helper calls. QuickWins reads the finished
 * tree by path and expects the folder names Build creates, and Drives reuses the same total and
 * free constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LanmeLio.Space
{
    // A synthetic 512 GB system drive for demo mode.
    // Deterministic on purpose - the demo should read the same way every time.
    internal static class DemoData
    {
        /// <summary>
        /// Decimal units, so 0.21 * GB is 210,000,000 bytes and not a power of two.
        /// </summary>
        public const long GB = 1000000000L;
        public const long MB = 1000000L;
        /// <summary>
        /// Reported both on the tree and on the C: entry of Drives, so the two views agree.
        /// </summary>
        public const long DriveTotal = 512110190592L;
        public const long DriveFree = 46089917153L;

        /// <summary>
        /// A folder in the draft tree. SmallSize and SmallCount stand for many tiny files that are
        /// only counted, never listed one by one.
        /// </summary>
        private sealed class Node
        {
            public string Name;
            public readonly List<DFile> Files = new List<DFile>();
            public readonly List<Node> Kids = new List<Node>();
            public long SmallSize;
            public int SmallCount;
            /// <summary>
            /// Only the category of the last Small call on the node is kept.
            /// </summary>
            public byte SmallCat = Cat.Other;
            public bool Unreadable;
        }

        /// <summary>
        /// A listed file. Age is the number of days before Today, and Commit turns it into a
        /// timestamp.
        /// </summary>
        private sealed class DFile
        {
            public string Name;
            public long Size;
            public int Age;
        }

        /// <summary>
        /// Shared by Rand, Fill and the camera-roll loop, so adding or moving one call changes
        /// every random value drawn after it.
        /// </summary>
        private static Random rnd;
        /// <summary>
        /// A running counter that spaces camera-roll timestamps and feeds their name suffix. Build
        /// resets it along with the seed.
        /// </summary>
        private static int serial;
        public static readonly DateTime Today = new DateTime(2026, 11, 20, 14, 0, 0);

        public static ScanTree Build()
        {
            // Re-seeding on every call makes repeated Build calls produce an identical tree.
            rnd = new Random(20261128);   // fixed seed
            serial = 0;

            Node root = new Node { Name = @"C:\" };
            Node users = D(root, "Users");
            Node pub = D(users, "Public");
            Small(pub, 840, (long)(0.21 * GB), Cat.Other);

            Node sam = D(users, "Sam");
            Small(sam, 120, (long)(0.04 * GB), Cat.Other);

            Node video = D(sam, "Videos");
            Node gopro = D(video, "GoPro 2024");
            // The same name and size as files placed in Downloads below, so the tree holds copies
            // in two folders.
            F(gopro, "GX010231.MP4", 4012345678L, 410);
            Fill(gopro, "GX01{0:0000}.MP4", (long)(41.5 * GB), (long)(2.4 * GB), (long)(4.0 * GB), 380, 520, 232);
            Fill(gopro, "GL01{0:0000}.LRV", (long)(3.9 * GB), (long)(90 * MB), (long)(280 * MB), 380, 520, 232);
            Small(gopro, 60, (long)(0.018 * GB), Cat.Photos);

            Node family = D(video, "Family");
            Node summer = D(family, "Summer 2023");
            F(summer, "Beach day.mp4", 2104882113L, 1230);
            Fill(summer, "VID_20230{0:000}.mp4", (long)(19.8 * GB), (long)(380 * MB), (long)(1.8 * GB), 1210, 1260, 701);

            Node wedding = D(family, "Wedding");
            F(wedding, "wedding-highlights.mp4", 1604551872L, 900);
            // With ageMin 905 and ageMax 910, each ceremony file is 905 to 909 days old.
            Fill(wedding, "Ceremony part {0}.mp4", (long)(14.3 * GB), (long)(1.8 * GB), (long)(3.2 * GB), 905, 910, 1);

            Node movies = D(video, "Movies");
            string[] titles = { "The Long Voyage (2019)", "Northern Lights", "City of Glass", "Quiet Harbor",
                "Desert Run", "The Last Orchard", "Paper Moons", "Signal Lost", "Winter Garden", "Red Canyon",
                "Blue Hour", "Small Wonders" };
            long moviesLeft = (long)(36.0 * GB);
            // Stops once the 36 GB budget is spent or the titles run out. The last movie is
            // trimmed by Math.Min so the sum never passes the budget.
            for (int i = 0; i < titles.Length && moviesLeft > 0; i++)
            {
                long sz = Math.Min(moviesLeft, Rand((long)(1.5 * GB), (long)(5.2 * GB)));
                F(movies, titles[i] + ".mkv", sz, 300 + i * 41);
                moviesLeft -= sz;
            }

            Node rec = D(video, "Screen recordings");
            F(rec, "project-final.mp4", 1812004551L, 64);
            Fill(rec, "Recording 2025-{0:000}.mp4", (long)(20.1 * GB), (long)(180 * MB), (long)(1.4 * GB), 40, 400, 101);

            Node dl = D(sam, "Downloads");
            // installers — the headline pick list
            F(dl, "IDE-Installer-2023.2.exe", 1104332800L, 520);
            F(dl, "GPU-Driver-552.44-win10-win11.exe", 905163776L, 230);
            F(dl, "VideoEditor-Trial-Setup.exe", 680214528L, 410);
            F(dl, "PhotoEditor-Setup-5.2.exe", 612368384L, 640);
            F(dl, "PrinterDriver-FullPackage.exe", 420478976L, 760);
            F(dl, "GameLauncherInstaller.exe", 290455552L, 180);
            F(dl, "ChatApp-Setup-x64.exe", 160432128L, 95);
            F(dl, "VPN-Client-x64.msi", 118489088L, 300);
            F(dl, "node-v18.16.0-x64.msi", 30539776L, 560);
            F(dl, "python-3.11.4-amd64.exe", 25366528L, 480);
            F(dl, "BrowserSetup.exe", 2318336L, 4);
            F(dl, "linux-desktop-24.04-amd64.iso", 6114656256L, 300);
            F(dl, "old-photos-2019.zip", 3812553728L, 700);
            F(dl, "project-assets.zip", 2412773376L, 150);
            F(dl, "Wallpapers 4K.zip", 1201143808L, 820);
            F(dl, "fonts-pack.zip", 301989888L, 600);
            // misplaced media that belongs in Videos
            F(dl, "GX010231.MP4", 4012345678L, 400);
            F(dl, "Beach day.mp4", 2104882113L, 1100);
            F(dl, "wedding-highlights.mp4", 1604551872L, 880);
            F(dl, "Router-Manual.pdf", 12582912L, 900);
            F(dl, "Tax-Return-2024.pdf", 3145728L, 220);
            // Adds 1830 counted-only files totalling 2.48 GB to Downloads without listing them.
            Small(dl, 1830, 2480000000L, Cat.Documents);

            Node dlCourse = D(dl, "Course videos");
            Fill(dlCourse, "Lesson {0:00}.mp4", (long)(6.2 * GB), (long)(150 * MB), (long)(420 * MB), 200, 260, 1);
            Node camImport = D(dl, "Camera import 2022-08");
            Fill(camImport, "DSC0{0:0000}.JPG", (long)(3.4 * GB), (long)(6 * MB), (long)(14 * MB), 1550, 1560, 1201);

            Node pics = D(sam, "Pictures");
            Node roll = D(pics, "Camera Roll");
            List<DFile> rollFiles = new List<DFile>();
            long rollLeft = (long)(14.0 * GB);
            // Unlike Fill, nothing caps the last photo, so the roll can end slightly above 14 GB.
            while (rollLeft > 0)
            {
                // Each step moves 397 minutes past the previous one plus 0 to 299 minutes of
                // jitter, so names stay in order and rarely collide; serial % 97 adds a two-digit
                // suffix.
                DateTime ts = new DateTime(2021, 3, 1).AddMinutes(serial * 397 + rnd.Next(0, 300));
                DFile f = new DFile
                {
                    Name = "IMG_" + ts.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + (serial % 97).ToString("00") + ".jpg",
                    Size = Rand((long)(2.2 * MB), (long)(7.4 * MB)),
                    Age = Math.Max(1, (int)(Today - ts).TotalDays),
                };
                serial++;
                roll.Files.Add(f);
                rollFiles.Add(f);
                rollLeft -= f.Size;
            }
            Small(roll, 320, (long)(0.07 * GB), Cat.Photos);
            // a backup copy of part of the roll
            Node backup = D(pics, "Phone backup 2022");
            long copied = (long)(2.5 * GB);
            // Copies every second roll photo until 2.5 GB is used, keeping name and size and
            // making it 3 days younger (never under 1 day).
            for (int i = 0; i < rollFiles.Count && copied > 0; i += 2)
            {
                backup.Files.Add(new DFile { Name = rollFiles[i].Name, Size = rollFiles[i].Size, Age = Math.Max(1, rollFiles[i].Age - 3) });
                copied -= rollFiles[i].Size;
            }
            Fill(backup, "PXL_2022{0:0000}.jpg", (long)(6.5 * GB), (long)(2.5 * MB), (long)(6.8 * MB), 1400, 1700, 1);

            Node shots = D(pics, "Screenshots");
            Fill(shots, "Screenshot {0:0000}.png", (long)(1.0 * GB), (long)(0.4 * MB), (long)(2.6 * MB), 5, 900, 1);
            Small(shots, 210, (long)(0.2 * GB), Cat.Photos);

            Node edits = D(pics, "Edits");
            Fill(edits, "Edit {0:000}.psd", (long)(6.8 * GB), (long)(90 * MB), (long)(420 * MB), 30, 700, 1);

            Node docs = D(sam, "Documents");
            Node work = D(docs, "Work");
            Fill(work, "Report {0:000}.pdf", (long)(1.1 * GB), (long)(2 * MB), (long)(40 * MB), 10, 800, 1);
            Fill(work, "Budget {0:00}.xlsx", (long)(0.5 * GB), (long)(1 * MB), (long)(18 * MB), 10, 800, 1);
            Fill(work, "Slides {0:00}.pptx", (long)(600 * MB), (long)(8 * MB), (long)(60 * MB), 10, 800, 1);
            Small(work, 2450, (long)(1.2 * GB), Cat.Documents);

            Node outlook = D(docs, "Outlook Files");
            F(outlook, "archive.pst", 2903506944L, 30);
            F(outlook, "mail.pst", 214958080L, 1);

            Node games = D(docs, "My Games");
            Fill(games, "save_{0:000}.sav", (long)(700 * MB), (long)(1 * MB), (long)(40 * MB), 3, 400, 1);
            Small(games, 900, (long)(0.5 * GB), Cat.Games);

            Node scans = D(docs, "Scans");
            Fill(scans, "Scan {0:000}.pdf", (long)(1.3 * GB), (long)(1 * MB), (long)(30 * MB), 60, 1500, 1);
            Small(docs, 380, (long)(0.19 * GB), Cat.Documents);

            Node music = D(sam, "Music");
            Node lib = D(music, "Library");
            string[] albums = { "Amber Fields", "The Night Owls", "Harbor Lights", "Kite Society", "Low Tide",
                "Marble Sky", "Neon Pines", "Paper Planes", "Quiet Riot Club", "Silver Lake", "Static Bloom",
                "Velvet Road", "Wild Orchard", "Echo Valley" };
            long musicLeft = (long)(12.0 * GB);
            for (int i = 0; i < albums.Length; i++)
            {
                Node album = D(lib, albums[i]);
                // The last album takes whatever budget is left. The break ends the loop early once
                // the budget reaches zero, so later albums may not be created.
                long sz = i == albums.Length - 1 ? musicLeft : Math.Min(musicLeft, Rand((long)(0.5 * GB), (long)(1.3 * GB)));
                // Albums 1, 5, 9 and 13 are FLAC with larger tracks; the rest are MP3.
                bool flac = (i % 4) == 1;
                Fill(album, "Track {0:00}." + (flac ? "flac" : "mp3"), sz, flac ? (long)(24 * MB) : (long)(7 * MB), flac ? (long)(42 * MB) : (long)(13 * MB), 600, 2400, 1);
                musicLeft -= sz;
                if (musicLeft <= 0) break;
            }

            Node desktop = D(sam, "Desktop");
            F(desktop, "project-final.mp4", 1812004551L, 60);
            F(desktop, "old-laptop-backup.zip", 3221225472L, 410);
            Small(desktop, 160, (long)(0.98 * GB), Cat.Documents);

            // AppData — caches, dev debris, crash dumps, a virtual disk
            Node appdata = D(sam, "AppData");
            Node local = D(appdata, "Local");
            Node packages = D(local, "Packages");
            Small(packages, 41200, (long)(5.1 * GB), Cat.Other);
            Fill(packages, "cache-{0:000}.dat", (long)(0.9 * GB), (long)(70 * MB), (long)(160 * MB), 2, 90, 1);
            Node atemp = D(local, "Temp");
            Small(atemp, 9120, (long)(2.4 * GB), Cat.Other);
            Fill(atemp, "tmp{0:0000}.tmp", (long)(0.8 * GB), (long)(70 * MB), (long)(300 * MB), 2, 200, 1);
            Node cache = D(D(D(D(local, "BrowserData"), "User Data"), "Default"), "Cache");
            Small(cache, 23800, (long)(4.5 * GB), Cat.Other);
            Node vdisk = D(local, "VirtualDisks");
            F(vdisk, "dev-env.vhdx", 8402558976L, 2);
            Node crash = D(local, "CrashDumps");
            Fill(crash, "app.exe.{0:0000}.dmp", (long)(0.9 * GB), (long)(120 * MB), (long)(300 * MB), 20, 300, 1);
            Node prog = D(local, "Programs");
            Small(prog, 18300, (long)(2.1 * GB), Cat.Apps);
            Fill(prog, "app-{0:00}.dll", (long)(0.8 * GB), (long)(60 * MB), (long)(150 * MB), 20, 300, 1);
            Node roaming = D(appdata, "Roaming");
            Node chatApp = D(roaming, "ChatApp");
            Small(chatApp, 6100, (long)(1.6 * GB), Cat.Other);
            Fill(chatApp, "media-cache-{0:00}.bin", (long)(0.5 * GB), (long)(40 * MB), (long)(120 * MB), 1, 60, 1);
            Small(roaming, 4200, (long)(0.6 * GB), Cat.Other);
            Small(D(appdata, "LocalLow"), 900, (long)(0.19 * GB), Cat.Other);
            Small(local, 15200, (long)(1.31 * GB), Cat.Other);

            // games
            Node common = D(D(D(root, "Games"), "SteamLibrary"), "steamapps");
            Node commonDir = D(common, "common");
            GameDir(commonDir, "Starfall Legends", (long)(58.0 * GB));
            GameDir(commonDir, "Rally Horizon 5", (long)(24.0 * GB));
            GameDir(commonDir, "Dungeon Tactics", (long)(9.0 * GB));
            GameDir(commonDir, "Pixel Farm", (long)(1.6 * GB));
            Small(D(common, "shadercache"), 3400, (long)(1.4 * GB), Cat.Games);
            Node downloading = D(common, "downloading");
            Fill(downloading, "chunk_{0:000}.tmp", (long)(2.0 * GB), (long)(100 * MB), (long)(400 * MB), 1, 2, 1);

            // system
            Node windows = D(root, "Windows");
            Small(D(windows, "WinSxS"), 98400, (long)(9.8 * GB), Cat.System);
            Small(D(windows, "System32"), 21300, (long)(6.2 * GB), Cat.System);
            Node installer = D(windows, "Installer");
            // {0:x5} writes the number as five hex digits, so names start at 01001.msi.
            Fill(installer, "{0:x5}.msi", (long)(3.5 * GB), (long)(20 * MB), (long)(400 * MB), 100, 900, 0x1001);
            Small(installer, 1200, (long)(0.6 * GB), Cat.System);
            Small(D(windows, "SoftwareDistribution"), 3800, (long)(3.4 * GB), Cat.System);
            Small(D(windows, "Temp"), 640, (long)(0.8 * GB), Cat.System);
            Small(D(windows, "Fonts"), 1100, (long)(0.6 * GB), Cat.System);
            Small(windows, 31000, (long)(4.2 * GB), Cat.System);

            Node pf = D(root, "Program Files");
            AppDir(pf, "Office Suite", (long)(4.2 * GB));
            AppDir(pf, "Photo Studio", (long)(3.6 * GB));
            AppDir(pf, "Video Editor Pro", (long)(5.1 * GB));
            AppDir(pf, "Web Browser", (long)(0.6 * GB));
            AppDir(pf, "GPU Control Center", (long)(2.4 * GB));
            AppDir(pf, "Dev Tools", (long)(5.1 * GB));
            Node pfx = D(root, "Program Files (x86)");
            AppDir(pfx, "Game Launcher", (long)(1.6 * GB));
            AppDir(pfx, "Common Files", (long)(1.3 * GB));
            AppDir(pfx, "PDF Reader", (long)(0.9 * GB));
            AppDir(pfx, "Old Utilities", 4100000000L);
            AppDir(pfx, "Steam Client", (long)(1.1 * GB));
            Node pd = D(root, "ProgramData");
            Node pkg = D(pd, "Package Cache");
            Fill(pkg, "setup_{0:000}.exe", (long)(3.0 * GB), (long)(30 * MB), (long)(300 * MB), 100, 900, 1);
            Small(pkg, 300, (long)(0.4 * GB), Cat.Apps);
            AppDir(pd, "Security Suite", (long)(1.8 * GB));
            Small(pd, 12400, (long)(1.8 * GB), Cat.Other);

            F(root, "pagefile.sys", 8589934592L, 1);
            F(root, "hiberfil.sys", 6417547264L, 1);
            F(root, "swapfile.sys", 268435456L, 1);
            Node sysInfo = D(root, "System Volume Information");
            // Only this flag marks a folder unreadable. Commit copies it into DFlags.
            sysInfo.Unreadable = true;
            Node recycle = D(root, "$Recycle.Bin");
            Small(recycle, 418, (long)(2.3 * GB), Cat.Other);

            ScanTree t = Convert(root);
            t.IsDemo = true;
            t.DriveTotal = DriveTotal;
            t.DriveFree = DriveFree;
            t.DriveName = "C:";
            // These counts are fixed figures and are not counted from the tree.
            t.Unreadable = 14;
            t.SkippedLinks = 23;
            t.Elapsed = TimeSpan.FromSeconds(6.8);
            return t;
        }

        /// <summary>
        /// Returns a value from min up to, but not including, max, because NextDouble is below 1
        /// and the cast truncates.
        /// </summary>
        private static long Rand(long min, long max)
        {
            return min + (long)(rnd.NextDouble() * (max - min));
        }

        private static Node D(Node parent, string name)
        {
            Node n = new Node { Name = name };
            parent.Kids.Add(n);
            return n;
        }

        /// <summary>
        /// Appends without checking names, so the same name may appear twice in one folder.
        /// </summary>
        private static void F(Node n, string name, long size, int age)
        {
            n.Files.Add(new DFile { Name = name, Size = size, Age = age });
        }

        /// <summary>
        /// Counts and sizes add up over repeated calls on one node, while the category is
        /// overwritten.
        /// </summary>
        private static void Small(Node n, int count, long size, byte cat)
        {
            n.SmallCount += count;
            n.SmallSize += size;
            n.SmallCat = cat;
        }

        /// <summary>
        /// Creates files named from pattern and numbered from startNumber until target is nearly
        /// used up. Each draws a size in [min, max), capped at what is left. Example: target 10,
        /// min 4, max 6; draws of 5 and then 6 give files of 5 and 5, and the loop stops at 0.
        /// </summary>
        private static void Fill(Node n, string pattern, long target, long min, long max, int ageMin, int ageMax, int startNumber)
        {
            long left = target;
            int i = 0;
            // A remainder of min/2 or less is dropped, so the total can fall short of target by up
            // to that amount.
            while (left > min / 2)
            {
                long sz = Math.Min(left, Rand(min, max));
                // Age is ageMin plus 0 to ageMax - ageMin - 1 days, or exactly ageMin when the two
                // are equal. Rand runs on the line above first, which fixes the draw order.
                F(n, string.Format(CultureInfo.InvariantCulture, pattern, startNumber + i), sz, ageMin + rnd.Next(0, Math.Max(1, ageMax - ageMin)));
                left -= sz;
                i++;
            }
        }

        /// <summary>
        /// Splits total into 82% pak files, 8% cinematics, 3% DLLs and 7% counted-only files, which
        /// adds up to 100% before Fill's shortfall.
        /// </summary>
        private static void GameDir(Node parent, string name, long total)
        {
            Node g = D(parent, name);
            Node content = D(g, "Content");
            Node paks = D(content, "Paks");
            Fill(paks, "pakchunk{0}-Windows.pak", (long)(total * 0.82), (long)(0.9 * GB), (long)(6.2 * GB), 40, 300, 0);
            Node movies = D(content, "Movies");
            Fill(movies, "cinematic_{0:00}.bk2", (long)(total * 0.08), (long)(0.2 * GB), (long)(0.9 * GB), 40, 300, 1);
            Fill(g, "{0}.dll", (long)(total * 0.03), (long)(20 * MB), (long)(120 * MB), 40, 300, 100);
            Small(g, 2400, (long)(total * 0.07), Cat.Games);
        }

        /// <summary>
        /// Splits total into 55% module DLLs, 6% one exe and 39% counted-only files. The small
        /// count is total / 220000, for example 4.2 GB gives 19090 files.
        /// </summary>
        private static void AppDir(Node parent, string name, long total)
        {
            Node a = D(parent, name);
            Fill(a, "module{0:00}.dll", (long)(total * 0.55), (long)(15 * MB), (long)(160 * MB), 30, 400, 1);
            F(a, name.Replace(" ", "") + ".exe", (long)(total * 0.06), 60);
            Small(a, (int)(total / 220000), (long)(total * 0.39), Cat.Apps);
        }

        /// <summary>
        /// Root is added first, so it gets index 0, which the parent walk below depends on.
        /// </summary>
        private static ScanTree Convert(Node root)
        {
            ScanTree t = new ScanTree(root.Name);
            int ri = t.AddDir(root.Name, 0, 0);
            Commit(t, root, ri, 0);
            t.Finish();
            // Add a share of each folder's small-file count to the directory counts up the chain.
            for (int i = 0; i < t.DirCount; i++)
            {
                // Each folder adds one ninth of its small-file count to the directory count of
                // itself and every ancestor. Example: Packages with 41200 small files adds 4577 to
                // Packages, Local, AppData, Sam, Users and the root.
                int extra = t.DSmallCount[i] / 9;
                if (extra == 0) continue;
                // Walks up through DParent and stops after handling index 0, the root.
                for (int p = i; p >= 0; p = p == 0 ? -1 : t.DParent[p])
                {
                    t.DDirs[p] += extra;
                }
            }
            return t;
        }

        /// <summary>
        /// Writes node n into directory slot d, which the caller has already added. It records the
        /// files of n in one contiguous run and then the children in one contiguous block of slots
        /// before recursing. ctx is the category context passed down from the parent.
        /// </summary>
        private static void Commit(ScanTree t, Node n, int d, byte ctx)
        {
            // Files added now are numbered from the current count, so DFirstFile and DFileCount
            // describe a contiguous range.
            int first = t.FileCount;
            long[] sz = new long[Cat.Count];
            int[] cnt = new int[Cat.Count];
            foreach (DFile f in n.Files)
            {
                byte c = Cat.Of(f.Name, ctx);
                long alloc = Win32.RoundUp(f.Size, 4096);
                // The timestamp steps back Age days and then Size % 1440 minutes, so files of the
                // same age land at different times within that day.
                t.AddFile(f.Name, d, f.Size, alloc, Today.AddDays(-f.Age).AddMinutes(-(f.Size % 1440)).ToFileTimeUtc(), c, 0);
                t.DOwnSize[d] += f.Size; t.DOwnAlloc[d] += alloc; t.DOwnFiles[d]++;
                sz[c] += f.Size; cnt[c]++;
            }
            t.DFirstFile[d] = first;
            t.DFileCount[d] = n.Files.Count;

            if (n.SmallCount > 0)
            {
                // A games or system context overrides the node's own small-file category.
                byte c = ctx == Cat.CtxGames ? Cat.Games : ctx == Cat.CtxSystem ? Cat.System : n.SmallCat;
                t.DSmallSize[d] = n.SmallSize; t.DSmallCount[d] = n.SmallCount;
                // Allocated size adds 2048 bytes for each small file, for example 840 files add
                // 1,720,320 bytes.
                t.DOwnSize[d] += n.SmallSize; t.DOwnAlloc[d] += n.SmallSize + n.SmallCount * 2048L; t.DOwnFiles[d] += n.SmallCount;
                sz[c] += n.SmallSize; cnt[c] += n.SmallCount;
            }
            t.SetCats(d, sz, cnt);
            if (n.Unreadable) t.DFlags[d] |= ScanTree.FlagUnreadable;

            int firstChild = t.DirCount;
            // Tells ChildContext that the parent is the root.
            bool rootCtx = d == 0;
            byte[] kidCtx = new byte[n.Kids.Count];
            // All children are added before any recursion, so siblings take consecutive slots from
            // firstChild. Recursing inside this loop would break that range.
            for (int i = 0; i < n.Kids.Count; i++)
            {
                kidCtx[i] = Cat.ChildContext(ctx, rootCtx, n.Kids[i].Name);
                t.AddDir(n.Kids[i].Name, d, kidCtx[i]);
            }
            t.DFirstChild[d] = firstChild;
            t.DChildCount[d] = n.Kids.Count;
            for (int i = 0; i < n.Kids.Count; i++)
            {
                Commit(t, n.Kids[i], firstChild + i, kidCtx[i]);
            }
        }

        // ---------------------------------------------------------------- the Quick wins demo numbers

        public static QuickWinsResult QuickWins(ScanTree t)
        {
            QuickWinsResult r = new QuickWinsResult();

            int userTemp = t.FindDir(@"C:\Users\Sam\AppData\Local\Temp");
            int winTemp = t.FindDir(@"C:\Windows\Temp");
            // A missing folder has index -1 and adds 0.
            r.TempBytes = (userTemp >= 0 ? t.DSize[userTemp] : 0) + (winTemp >= 0 ? t.DSize[winTemp] : 0);
            r.TempFiles = (userTemp >= 0 ? t.DFiles[userTemp] : 0) + (winTemp >= 0 ? t.DFiles[winTemp] : 0);
            // Fixed figures that must match the Small call on $Recycle.Bin in Build.
            r.RecycleBytes = (long)(2.3 * GB);
            r.RecycleItems = 418;

            r.Downloads = @"C:\Users\Sam\Downloads";
            int dl = t.FindDir(r.Downloads);
            r.DownloadsBytes = dl >= 0 ? t.DSize[dl] : 0;
            r.DownloadsFiles = dl >= 0 ? t.DFiles[dl] : 0;
            if (dl >= 0)
            {
                DateTime cut = Today.AddDays(-30);
                // Looks only at files directly in Downloads, not in its subfolders, and skips ones
                // no longer alive.
                for (int i = t.DFirstFile[dl]; i < t.DFirstFile[dl] + t.DFileCount[dl]; i++)
                {
                    if (!t.FileAlive(i)) continue;
                    string ext = Cat.Ext(t.FName[i]);
                    DateTime mod = DateTime.FromFileTimeUtc(t.FTime[i]);
                    // Only exe or msi files modified more than 30 days before Today count, so
                    // BrowserSetup.exe, at 4 days old, is left out.
                    if ((ext == "exe" || ext == "msi") && mod < cut)
                    {
                        r.Installers.Add(new PickFile { Path = t.FilePath(i), Name = t.FName[i], Folder = r.Downloads, Size = t.FSize[i], Modified = mod, TreeIndex = i });
                        r.InstallerBytes += t.FSize[i];
                    }
                }
            }
            // Sorts largest first.
            r.Installers.Sort(delegate(PickFile x, PickFile y) { return y.Size.CompareTo(x.Size); });
            return r;
        }

        // ---------------------------------------------------------------- the drive list

        public static List<DriveSummary> Drives()
        {
            // C: uses the same constants as the demo tree, while D: and E: are fixed figures.
            return new List<DriveSummary>
            {
                new DriveSummary { Root = @"C:\", Label = "Local Disk", Total = DriveTotal, Free = DriveFree, Format = "NTFS", Type = DriveType.Fixed, IsSystem = true, Media = "NVMe SSD" },
                new DriveSummary { Root = @"D:\", Label = "Data", Total = 2000398934016L, Free = 1240247339008L, Format = "NTFS", Type = DriveType.Fixed, Media = "HDD" },
                new DriveSummary { Root = @"E:\", Label = "USB drive", Total = 63999836160L, Free = 56319856640L, Format = "exFAT", Type = DriveType.Removable, Media = "USB" },
            };
        }
    }
}
