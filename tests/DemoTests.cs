using System;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class DemoTests
    {
        [Fact]
        public void DemoWindowOpensOnTheDemoDrivesResults()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                ScanTree demo = DemoData.Build();
                var card = Helpers.Card<KeyValueCard>(w, "Scan");
                Assert.Equal(@"C:\", Helpers.Row(card, "Scanned"));
                Assert.Equal(Fmt.Bytes(demo.TotalSize), Helpers.Row(card, "Size"));
                Assert.Equal(Fmt.N(demo.TotalFiles, 0), Helpers.Row(card, "Files"));
                Assert.Equal("14 folders", Helpers.Row(card, "Could not be read"));
                Assert.True(Helpers.Card<ScoreCard>(w, "Drive C:").Visible);
                Assert.Equal(demo.TotalSize, w.Tree.TotalSize);
            }
        }

        [Fact]
        public void EveryBuildGivesTheSameTree()
        {
            ScanTree a = DemoData.Build(), b = DemoData.Build();
            Assert.Equal(a.DirCount, b.DirCount);
            Assert.Equal(a.FileCount, b.FileCount);
            Assert.Equal(a.DSize.Take(a.DirCount), b.DSize.Take(b.DirCount));
            Assert.Equal(a.FName.Take(a.FileCount), b.FName.Take(b.FileCount));
            Assert.Equal(a.FTime.Take(a.FileCount), b.FTime.Take(b.FileCount));
            Assert.True(a.IsDemo);
            Assert.Equal(DemoData.DriveTotal, a.DriveTotal);
        }

        [Fact]
        public void FindDirReachesTheDemoPaths()
        {
            ScanTree t = DemoData.Build();
            int dl = t.FindDir(@"C:\Users\Sam\Downloads");
            Assert.Equal("Downloads", t.DName[dl]);
            Assert.Equal(dl, t.FindDir(@"c:\users\sam\downloads\"));
            Assert.True(t.FindDir(@"C:\Users\Sam\AppData\Local\Temp") > 0);
            Assert.True(t.FindDir(@"C:\Windows\Temp") > 0);
            Assert.Equal(-1, t.FindDir(@"C:\Users\Alex"));
            Assert.Equal(-1, t.FindDir(@"D:\Users\Sam"));
        }

        [Fact]
        public void DemoQuickWinsCountTempRecycleBinAndOldInstallersDirectlyInDownloads()
        {
            ScanTree t = DemoData.Build();
            QuickWinsResult r = DemoData.QuickWins(t);
            int user = t.FindDir(@"C:\Users\Sam\AppData\Local\Temp"), win = t.FindDir(@"C:\Windows\Temp");
            Assert.Equal(t.DSize[user] + t.DSize[win], r.TempBytes);
            Assert.Equal(t.DFiles[user] + t.DFiles[win], r.TempFiles);
            Assert.Equal(2300000000L, r.RecycleBytes);
            Assert.Equal(418, r.RecycleItems);
            Assert.Equal(t.DSize[t.FindDir(r.Downloads)], r.DownloadsBytes);

            // Ten installers, BrowserSetup.exe is four days old, and nothing from the subfolders.
            Assert.Equal(10, r.Installers.Count);
            Assert.DoesNotContain(r.Installers, p => p.Name == "BrowserSetup.exe");
            Assert.All(r.Installers, p => Assert.Equal(r.Downloads, p.Folder));
            Assert.All(r.Installers, p => Assert.True(p.Modified < DemoData.Today.AddDays(-30)));
            Assert.Equal(r.Installers.Sum(p => p.Size), r.InstallerBytes);
            Assert.Equal(r.Installers.OrderByDescending(p => p.Size).Select(p => p.Name), r.Installers.Select(p => p.Name));
            Assert.Equal("IDE-Installer-2023.2.exe", r.Installers[0].Name);
        }
    }
}
