using System;
using System.IO;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class QuickWinsTests
    {
        [Fact]
        public void WindowMeasuresTempTrashAndOldInstallersInDownloads()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                try
                {
                    Environment.SetEnvironmentVariable("HOME", dir.Path);
                    DateTime old = DateTime.Now.AddDays(-40);
                    File.SetLastWriteTime(dir.File(@"Downloads/setup.exe", 3000000), old);
                    File.SetLastWriteTime(dir.File(@"Downloads/tool.msi", 5000000), old);
                    dir.File(@"Downloads/new.exe", 1000000);
                    File.SetLastWriteTime(dir.File(@"Downloads/photos.zip", 2000000), old);
                    File.SetLastWriteTime(dir.File(@"Downloads/Sub/deep.exe", 100000), old);
                    dir.File(@".local/share/Trash/files/a.txt", 7000);
                    dir.File(@".local/share/Trash/files/folder/b.txt", 3000);
                    // Temp is this process's temp folder, which holds the test's own folder.
                    dir.File(@"temp-part.bin", 4000000);

                    w.StartScan(dir.Path, null);
                    Helpers.Pump(() => w.Tree != null && !Helpers.Card<ItemsCard>(w, "Quick wins").Items.Any(i => i.Running));
                    var rows = Helpers.Card<ItemsCard>(w, "Quick wins").Items;

                    Assert.Equal(Fmt.Bytes(10000), rows[1].Value);
                    Assert.StartsWith("2 items", rows[1].Detail);
                    Assert.Equal(Fmt.Bytes(11100000), rows[2].Value);
                    Assert.StartsWith("5 files, with 3 installers older than 30 days (" + Fmt.Bytes(8100000) + ")", rows[2].Detail);
                    Assert.NotNull(rows[2].Action);
                    Assert.NotEqual("—", rows[0].Value);
                    QuickWinsResult r = QuickWins.Measure();
                    Assert.True(r.TempBytes >= 4000000 && r.TempFiles >= 1);
                    // Installers in Downloads' subfolders count too, largest first.
                    Assert.Equal(new[] { "tool.msi", "setup.exe", "deep.exe" }, r.Installers.Select(p => p.Name));
                    Assert.Equal(new long[] { 5000000, 3000000, 100000 }, r.Installers.Select(p => p.Size));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("HOME", home);
                }
            }
        }

        [Fact]
        public void MissingDownloadsCannotBeMeasured()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            using (var dir = new Helpers.TempDir())
            {
                try
                {
                    Environment.SetEnvironmentVariable("HOME", dir.Path);
                    QuickWinsResult r = QuickWins.Measure();
                    Assert.Equal(-1, r.DownloadsBytes);
                    Assert.Equal(0, r.RecycleBytes);
                    Assert.Empty(r.Installers);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("HOME", home);
                }
            }
        }
    }
}
