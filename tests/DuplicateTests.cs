using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class DuplicateTests
    {
        private static void Copy(string from, string to, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to);
            File.SetLastWriteTime(to, time);
        }

        [Fact]
        public void WindowFindsSetsOfIdenticalFiles()
        {
            using (var dir = new Helpers.TempDir())
            using (MainWindow w = Helpers.Open())
            {
                DateTime now = DateTime.Now;
                string a = dir.File(@"one/a.bin", 1500000);
                Copy(a, Path.Combine(dir.Path, @"two/a copy.bin"), now.AddDays(-3));
                Copy(a, Path.Combine(dir.Path, @"three/a again.bin"), now.AddDays(-1));
                File.SetLastWriteTime(a, now.AddDays(-9));
                string b = dir.File(@"one/b.bin", 2000000);
                Copy(b, Path.Combine(dir.Path, @"two/b.bin"), now.AddDays(-5));
                // Same size, other content; a hard link; two small copies; a copy in an app folder.
                dir.File(@"two/other.bin", 2000000);
                Process.Start("ln", "\"" + b + "\" \"" + Path.Combine(dir.Path, "b-link.bin") + "\"").WaitForExit();
                string small = dir.File(@"one/small.bin", 900000);
                Copy(small, Path.Combine(dir.Path, @"two/small.bin"), now);
                Copy(b, Path.Combine(dir.Path, @"WindowsApps/b.bin"), now);

                w.StartScan(dir.Path, null);
                Helpers.Pump(() => w.Tree != null);
                w.FindDuplicates();
                var card = Helpers.Card<ItemsCard>(w, "Duplicate files");
                Helpers.Pump(() => card.Items.Count > 1);

                ScanTree t = w.Tree;
                // a wastes 3 MB in three copies, b 2 MB in two; the link to b is the same file.
                Assert.Equal(new[] { "2 sets of identical files", "a.bin", "b.bin" }, card.Items.Select(i => i.Title));
                Assert.Equal(Fmt.Bytes(5000000), card.Items[0].Value);
                Assert.StartsWith("3 copies of " + Fmt.Bytes(1500000), card.Items[1].Detail);
                Assert.StartsWith("2 copies of " + Fmt.Bytes(2000000), card.Items[2].Detail);
                // The oldest copy comes first.
                var groups = new DuplicateFinder().Run(t);
                Assert.Equal(new[] { "a.bin", "a copy.bin", "a again.bin" }, groups[0].Files.Select(f => t.FName[f]));
            }
        }

        private static PickDialog Dialog(Theme theme)
        {
            DateTime day = new DateTime(2025, 1, 1);
            var files = new List<PickFile>();
            for (int g = 1; g <= 2; g++)
                for (int i = 0; i < 3; i++)
                    files.Add(new PickFile { Path = "C:\\f" + g + i, Name = "f" + g + i, Size = 1000000, Modified = day.AddDays(i), Group = g });
            return new PickDialog(theme, "Duplicates", "intro", files, true, 2);
        }

        [Fact]
        public void PickDialogKeepsOneCopyOfEachSet()
        {
            using (var theme = new Theme(96))
            using (PickDialog dlg = Dialog(theme))
            {
                dlg.Show();
                Application.DoEvents();
                ListView list = Helpers.All(dlg).OfType<ListView>().Single();
                foreach (ListViewItem it in list.Items) if (((PickFile)it.Tag).Group == 1) it.Checked = true;
                Application.DoEvents();
                Assert.Equal(2, list.CheckedItems.Count);

                dlg.TickSuggested();
                var ticked = list.CheckedItems.Cast<ListViewItem>().Select(i => ((PickFile)i.Tag).Name).ToList();
                Assert.Equal(new[] { "f11", "f12", "f21", "f22" }, ticked);
                Assert.Equal("f20", list.FocusedItem.Text);
            }
        }
    }
}
