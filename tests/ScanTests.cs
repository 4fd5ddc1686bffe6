/*
 * These tests run Scanner on temporary folders and check the ScanTree it returns. They cover
 * totals, file types, symbolic-link skipping, stopped and unreadable scans, size roll-up, folding
 * small files into folder totals, lookup that ignores case, largest-folder ranking and the
 * category rules. Most tests call Scanner.Run directly. Two go through the window to read the Scan
 * card and the notice cards. Lookups take the root path plus backslash-separated names.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class ScanTests
    {
        private static ScanTree Scan(string root)
        {
            return new Scanner().Run(root, 4);
        }

        private static void Link(string target, string link)
        {
            // Waiting for ln to exit makes sure the link exists before the scan starts.
            Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
        }

        [Fact]
        public void ScanOfAFolderShowsItsTotalsTypesAndSkippedLink()
        {
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                string big = dir.File(@"a/b/big.mp4", 200000);
                dir.File(@"a/small.txt", 1000);
                dir.File(@"a/b/c/mid.zip", 70000);
                dir.File(@"steamapps/readme.txt", 100000);
                // The link points at big.mp4. It must be skipped rather than counted twice, so the
                // Links skipped row reads 1.
                Link(big, Path.Combine(dir.Path, "link.mp4"));
                // SetLength gives a 10,000,000-byte file without writing any data.
                using (var f = new FileStream(Path.Combine(dir.Path, "sparse.img"), FileMode.Create)) f.SetLength(10000000);

                w.StartScan(dir.Path, null);
                Helpers.Pump(() => w.Tree != null);
                ScanTree t = w.Tree;
                var card = Helpers.Card<KeyValueCard>(w, "Scan");

                Assert.Equal(dir.Path, Helpers.Row(card, "Scanned"));
                // 200,000 + 1,000 + 70,000 + 100,000 + 10,000,000 = 10,371,000; the link adds
                // nothing.
                Assert.Equal(Fmt.Bytes(10371000), Helpers.Row(card, "Size"));
                // The five files are big.mp4, small.txt, mid.zip, readme.txt and sparse.img. The
                // four folders are a, b, c and steamapps; the root itself is not counted.
                Assert.Equal("5", Helpers.Row(card, "Files"));
                Assert.Equal("4", Helpers.Row(card, "Folders"));
                Assert.Equal("1", Helpers.Row(card, "Links skipped"));
                Assert.Equal("0 folders", Helpers.Row(card, "Could not be read"));
                // Only small.txt, at 1,000 bytes, falls below the threshold shown; mid.zip, at
                // 70,000 bytes, does not.
                Assert.StartsWith("1 file under 65.5 KB, 1.0 KB", Helpers.Row(card, "Small files"));
                // A text file under a game folder counts as the game's.
                Assert.Equal(100000, t.CatSize[Cat.Games]);
                Assert.Equal(200000, t.CatSize[Cat.Video]);
                Assert.Equal(1000, t.CatSize[Cat.Documents]);
                // 70,000 from mid.zip plus 10,000,000 from sparse.img, so the .img file counts as
                // an archive.
                Assert.Equal(10070000, t.CatSize[Cat.Archives]);
                // The sparse file holds no blocks, the others whole clusters.
                int sparse = t.FindFile(t.RootPath + @"\sparse.img");
                // FAlloc holds allocated bytes, which differ from the logical size.
                Assert.Equal(0, t.FAlloc[sparse]);
                // The check uses at least rather than equals, because allocation rounds up to
                // whole clusters.
                Assert.True(t.FAlloc[t.FindFile(t.RootPath + @"\a\b\big.mp4")] >= 200000);
                // A full, clean scan leaves every notice hidden or empty.
                Assert.DoesNotContain(All(w), n => n.Visible && n.HasContent);
            }
        }

        /// <summary>
        /// Returns every NoticeCard in the window.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<NoticeCard> All(MainWindow w)
        {
            return Helpers.All(w).OfType<NoticeCard>();
        }

        [Fact]
        public void StoppedScanIsPartialAndTheWindowSaysSo()
        {
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                dir.File(@"a/one.bin", 100000);
                var s = new Scanner();
                // Stop is called before Run, so the scan ends at once. The tree is marked partial
                // both in Partial and in the flags of the root, index 0.
                s.Stop();
                ScanTree t = s.Run(dir.Path, 2);
                Assert.True(t.Partial);
                Assert.NotEqual(0, t.DFlags[0] & ScanTree.FlagPartial);
                // ShowTree shows a tree built outside the window, and a partial tree makes a
                // notice appear.
                w.ShowTree(t);
                Assert.Contains(All(w), n => n.Visible && n.HasContent);
            }
        }

        [Fact]
        public void MissingFolderIsNotUnreadableButAnUnlistableOneIs()
        {
            using (var dir = new Helpers.TempDir())
            {
                // A root that does not exist counts no unreadable folders. A file given as the
                // root counts as one unreadable folder and is flagged on index 0.
                ScanTree gone = Scan(Path.Combine(dir.Path, "nothing-here"));
                Assert.Equal(0, gone.Unreadable);
                string file = dir.File("plain.txt", 10);
                ScanTree notDir = Scan(file);
                Assert.Equal(1, notDir.Unreadable);
                Assert.NotEqual(0, notDir.DFlags[0] & ScanTree.FlagUnreadable);
            }
        }

        [Fact]
        public void FinishRollsUpSizesCountsAndDominantTypes()
        {
            using (var dir = new Helpers.TempDir())
            {
                dir.File(@"A/B/clip.mp4", 300000);
                dir.File(@"A/notes.pdf", 500000);
                dir.File(@"A/B/C/x.jpg", 100000);
                ScanTree t = Scan(dir.Path);
                int a = t.FindDir(dir.Path + @"\A"), b = t.FindDir(dir.Path + @"\A\B");
                // A totals 500,000 + 300,000 + 100,000, taking in C. B totals 300,000 + 100,000.
                // DFiles and DDirs count the whole subtree, and TotalDirs leaves the root out.
                Assert.Equal(900000, t.DSize[a]);
                Assert.Equal(400000, t.DSize[b]);
                Assert.Equal(3, t.DFiles[a]);
                Assert.Equal(2, t.DDirs[a]);
                Assert.Equal(3, t.TotalDirs);
                // B holds more video than photos; A's own documents outweigh B as a whole.
                Assert.Equal(Cat.Video, t.DDomCat[b]);
                Assert.Equal(Cat.Documents, t.DDomCat[a]);
            }
        }

        [Fact]
        public void CompactMovesFilesUnderTheNewThresholdIntoTheirFoldersSmallTotals()
        {
            using (var dir = new Helpers.TempDir())
            {
                dir.File(@"A/keep.bin", 300000);
                dir.File(@"A/drop.bin", 100000);
                dir.File(@"B/drop.bin", 90000);
                ScanTree t = Scan(dir.Path);
                int a = t.FindDir(dir.Path + @"\A"), b = t.FindDir(dir.Path + @"\B");
                // Compact(200000) drops the files below 200,000 from the file list and adds their
                // bytes and count to their folder's small totals. Only keep.bin stays in the list.
                t.Compact(200000);
                Assert.Equal(1, t.FileCount);
                // DFirstFile of A now leads straight to the one kept file.
                Assert.Equal("keep.bin", t.FName[t.DFirstFile[a]]);
                Assert.Equal(100000, t.DSmallSize[a]);
                Assert.Equal(1, t.DSmallCount[a]);
                // B keeps no files, and its 90,000 bytes move to DSmallSize.
                Assert.Equal(0, t.DFileCount[b]);
                Assert.Equal(90000, t.DSmallSize[b]);
                // A lower threshold than the current one changes nothing.
                t.Compact(1000);
                Assert.Equal(200000, t.FileThreshold);
            }
        }

        [Fact]
        public void LocateWalksNamesIgnoringCase()
        {
            using (var dir = new Helpers.TempDir())
            {
                dir.File(@"Music/Album/track.mp3", 100000);
                dir.File(@"Music/tiny.mp3", 100);
                ScanTree t = Scan(dir.Path);
                // Case differences and a trailing backslash still resolve to the stored folder.
                int album = t.FindDir(dir.Path + @"\MUSIC\album\");
                Assert.Equal("Album", t.DName[album]);
                // The root path with a trailing separator resolves to index 0.
                Assert.Equal(0, t.FindDir(dir.Path + @"\"));
                // A folder's path is not found as a file.
                Assert.Equal(-1, t.FindFile(dir.Path + @"\Music"));
                Assert.Equal("track.mp3", t.FName[t.FindFile(dir.Path + @"\music\album\TRACK.MP3")]);
                // Only kept files can be found, and a file name only stands last.
                Assert.Equal(-1, t.FindFile(dir.Path + @"\Music\tiny.mp3"));
                Assert.Equal(-1, t.FindDir(dir.Path + @"\Music\Album\track.mp3\more"));
                // A sibling path that merely starts with the root's text is not under the root.
                Assert.Equal(-1, t.FindDir(dir.Path + "-other"));
            }
        }

        [Fact]
        public void TopFoldersSkipsAFolderHoldingMostOfItsParent()
        {
            using (var dir = new Helpers.TempDir())
            {
                dir.File(@"X/Y/y.bin", 800000);
                dir.File(@"X/x.bin", 200000);
                dir.File(@"Z/Y2/y.bin", 100000);
                dir.File(@"Z/z.bin", 300000);
                ScanTree t = Scan(dir.Path);
                // TopFolders ranks folders across the whole tree: X 1,000,000, Z 400,000, Y2
                // 100,000.
                var names = t.TopFolders(10).Select(d => t.DName[d]).ToList();
                // Y is 80% of X and left out; Y2 is 25% of Z and kept.
                Assert.Equal(new[] { "X", "Z", "Y2" }, names);
            }
        }

        [Fact]
        public void CategoriesFollowExtensionAndFolderContext()
        {
            // Extension matching ignores case and uses only the last extension. No extension, an
            // empty one or an overlong one gives Other.
            Assert.Equal(Cat.Video, Cat.Of("Movie.MKV", Cat.CtxNone));
            Assert.Equal(Cat.Archives, Cat.Of("a.b.zip", Cat.CtxNone));
            Assert.Equal(Cat.Other, Cat.Of("README", Cat.CtxNone));
            Assert.Equal(Cat.Other, Cat.Of("trailing.", Cat.CtxNone));
            Assert.Equal(Cat.Other, Cat.Of("x.averyveryverylongext", Cat.CtxNone));
            // A context can override the extension, as System does for photos and Games and Apps
            // do for other files. Music stays Music even under an apps context.
            Assert.Equal(Cat.System, Cat.Of("photo.jpg", Cat.CtxSystem));
            Assert.Equal(Cat.Games, Cat.Of("notes.txt", Cat.CtxGames));
            Assert.Equal(Cat.Apps, Cat.Of("logo.png", Cat.CtxApps));
            Assert.Equal(Cat.Music, Cat.Of("intro.mp3", Cat.CtxApps));
        }

        [Fact]
        public void FolderContextComesFromNamesUnderTheDriveRoot()
        {
            // The boolean says the parent is the drive root. Windows sets the system context only
            // there, and names match ignoring case.
            Assert.Equal(Cat.CtxSystem, Cat.ChildContext(Cat.CtxNone, true, "windows"));
            Assert.Equal(Cat.CtxNone, Cat.ChildContext(Cat.CtxNone, false, "Windows"));
            Assert.Equal(Cat.CtxApps, Cat.ChildContext(Cat.CtxNone, true, "Program Files"));
            // WindowsApps sets the apps context at any depth. steamapps turns apps into games, and
            // a system context passes down to every child.
            Assert.Equal(Cat.CtxApps, Cat.ChildContext(Cat.CtxNone, false, "WindowsApps"));
            Assert.Equal(Cat.CtxGames, Cat.ChildContext(Cat.CtxApps, false, "steamapps"));
            Assert.Equal(Cat.CtxSystem, Cat.ChildContext(Cat.CtxSystem, false, "Fonts"));
            // RootContext walks a full root path's names with the same rules. A Windows folder
            // that is not directly under the drive root gives no context.
            Assert.Equal(Cat.CtxNone, Cat.RootContext(@"C:\"));
            Assert.Equal(Cat.CtxApps, Cat.RootContext(@"C:\Program Files\Tool"));
            Assert.Equal(Cat.CtxGames, Cat.RootContext(@"C:\Program Files\Steam\steamapps\common\"));
            Assert.Equal(Cat.CtxNone, Cat.RootContext(@"D:\Data\Windows"));
        }
    }
}
