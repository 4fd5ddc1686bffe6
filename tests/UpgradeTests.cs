/*
 * These tests check how a drive's byte capacity is named as a standard sold size and which
 * standard size comes next. They then check that the window's upgrade card uses these for the demo
 * drive. The card hides itself for folder scans and for drives with no larger size.
 */
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class UpgradeTests
    {
        [Theory]
        [InlineData(512110190592L, 512)]
        [InlineData(500107862016L, 500)]
        [InlineData(256060514304L, 256)]
        [InlineData(1000204886016L, 1000)]
        [InlineData(2000398934016L, 2000)]
        [InlineData(32000000000L, 64)]
        [InlineData(124000000000L, 120)]    // between 120 and 128: a tie keeps the smaller
        [InlineData(99000000000000L, 16000)]
        public void RoundToStandardNamesTheSizeAsSold(long bytes, int gb)
        {
            // 512,110,190,592 bytes gives 512. A capacity below every standard size still gives
            // 64, and one far above the largest gives 16000.
            Assert.Equal(gb, Drives.RoundToStandard(bytes));
        }

        [Theory]
        [InlineData(128, 500)]
        [InlineData(500, 500)]
        [InlineData(512, 1000)]
        [InlineData(1024, 2000)]
        [InlineData(4000, 4000)]
        [InlineData(9000, 8000)]
        public void NextSizeIsTheFirstStandardSizeAtOrAbove(int gb, int next)
        {
            // 128 goes to 500 and 512 to 1000, while 500 and 4000 map to themselves and 9000 comes
            // back as 8000.
            Assert.Equal(next, Drives.NextSize(gb));
        }

        [Fact]
        public void DemoWindowSuggestsTheNextSizeForTheDemoDrive()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                CtaCard cta = Helpers.All(w).OfType<CtaCard>().Single();
                Assert.True(cta.Visible);
                // The demo drive rounds to 512, and NextSize(512) is 1000.
                Assert.Contains("1000 GB", Helpers.Field<string>(cta, "heading"));
                Assert.StartsWith("C: is a 512 GB NVMe SSD. The next size up is 1000 GB.", Helpers.Field<string>(cta, "text"));
                Assert.NotNull(cta.PrimaryAction);

                // A drive sold at a standard size grows to the next one, not to its own.
                ScanTree t = DemoData.Build();
                // 1,000,204,886,016 rounds to 1000, but the card names 2000.
                t.DriveTotal = 1000204886016L;
                w.ShowTree(t);
                Assert.Contains("The next size up is 2000 GB", Helpers.Field<string>(cta, "text"));

                // Nothing is sold above 8000 GB, so an 8 TB drive gets no card.
                t.DriveTotal = 8001563222016L;
                // The same card object is reused across ShowTree calls, so its visibility is read
                // again here.
                w.ShowTree(t);
                Assert.False(cta.Visible);
            }
        }

        [Fact]
        public void FolderScanShowsNoSuggestion()
        {
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                dir.File("a.bin", 1000);
                w.StartScan(dir.Path, null);
                Helpers.Pump(() => w.Tree != null);
                // A folder scan has no drive to size, so the card stays hidden.
                Assert.False(Helpers.All(w).OfType<CtaCard>().Single().Visible);
            }
        }
    }
}
