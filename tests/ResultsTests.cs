/*
 * These tests check the result cards built after a scan and check that they stay in step when
 * files or folders are removed. The cards are the type chart, the largest folders and the largest
 * files. Two helpers read item titles from a named items card and the single series of the type
 * chart, using Helpers to reach its fields by name. Window scans run in the background and are
 * awaited by pumping until Tree is set. The removal tests start from the demo tree.
 */
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class ResultsTests
    {
        /// <summary>
        /// Titles come back in display order, so a test can compare the ranking as a whole.
        /// </summary>
        private static List<string> Titles(MainWindow w, string card)
        {
            return Helpers.Card<ItemsCard>(w, card).Items.Select(i => i.Title).ToList();
        }

        private static ChartSeries Series(MainWindow w)
        {
            // Single also asserts that the type chart holds exactly one series.
            return Helpers.Field<List<ChartSeries>>(Helpers.Card<ChartCard>(w, "Space by type"), "series").Single();
        }

        [Fact]
        public void ScannedFolderGivesTypesLargestFoldersAndLargestFiles()
        {
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                dir.File(@"Films/a.mkv", 3000000);
                dir.File(@"Films/Old/b.mp4", 1000000);
                dir.File(@"Docs/report.pdf", 2000000);
                dir.File(@"Docs/x.zip", 500000);
                w.StartScan(dir.Path, null);
                // StartScan returns before the scan ends, so the cards are read only once Pump
                // sees a tree.
                Helpers.Pump(() => w.Tree != null);

                Assert.Equal(new[] { "Video", "Docs", "Archives" }, Helpers.Field<string[]>(Helpers.Card<ChartCard>(w, "Space by type"), "xLabels"));
                // Values follow the xLabels order. Video is 3,000,000 + 1,000,000 bytes and shows
                // as 0.004, so each value is bytes divided by 10^9.
                Assert.Equal(new[] { 0.004, 0.002, 0.0005 }, Series(w).Values);
                // Folders rank by the total of their whole subtree: Films 4,000,000, Docs
                // 2,500,000, Old 1,000,000.
                Assert.Equal(new[] { "Films", "Docs", "Old" }, Titles(w, "Largest folders"));
                // A nested folder's Detail is its path relative to the scanned root.
                Assert.Equal("Films\\Old", Helpers.Card<ItemsCard>(w, "Largest folders").Items[2].Detail);
                // Files rank by their own size, whatever folder they sit in.
                Assert.Equal(new[] { "a.mkv", "report.pdf", "b.mp4", "x.zip" }, Titles(w, "Largest files"));
                Assert.Equal(Fmt.Bytes(3000000), Helpers.Card<ItemsCard>(w, "Largest files").Items[0].Value);
            }
        }

        [Fact]
        public void ResultsFollowARemoval()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                ScanTree t = w.Tree;
                string biggest = Titles(w, "Largest files")[0];
                double video = Series(w).Values[0];
                Assert.Equal("pagefile.sys", biggest);
                int clip = t.FindFile(@"C:\Users\Sam\Downloads\GX010231.MP4");
                // This pick carries the file's tree index, taken from FindFile, along with its
                // path and name.
                w.Remove(new List<PickFile> { new PickFile { Path = t.FilePath(clip), Name = t.FName[clip], TreeIndex = clip } });
                Assert.Equal(video - 4.012345678, Series(w).Values[0], 6);
                // The Downloads row must match the folder's size after the removal, so both the
                // tree and the card have been updated.
                Assert.Equal(Fmt.Bytes(t.DSize[t.FindDir(@"C:\Users\Sam\Downloads")]),
                    Helpers.Card<ItemsCard>(w, "Largest folders").Items.First(i => i.Title == "Downloads").Value);
                // This pick leaves TreeIndex at its default, yet the file must still leave the
                // largest-files list.
                w.Remove(new List<PickFile> { new PickFile { Path = @"C:\Users\Sam\Downloads\linux-desktop-24.04-amd64.iso", Name = "linux-desktop-24.04-amd64.iso" } });
                Assert.DoesNotContain("linux-desktop-24.04-amd64.iso", Titles(w, "Largest files"));
            }
        }

        [Fact]
        public void RemovedItemsLeaveTopFilesAndTheTypeTotals()
        {
            ScanTree t = DemoData.Build();
            int page = t.TopFiles(1)[0];
            t.RemoveFile(page);
            Assert.DoesNotContain(page, t.TopFiles(20));
            // A list of 20 is still full after its top entry goes, so TopFiles refills from the
            // files that remain.
            Assert.Equal(20, t.TopFiles(20).Count);

            long games = t.CatSize[Cat.Games];
            int steam = t.FindDir(@"C:\Games\SteamLibrary");
            long removed = t.DSize[steam];
            t.RemoveDir(steam);
            // The test calls RecountCategories before reading CatSize, and the games total must
            // drop by the folder's whole size.
            t.RecountCategories();
            Assert.Equal(games - removed, t.CatSize[Cat.Games]);
        }
    }
}
