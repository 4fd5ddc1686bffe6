/*
 * Tests removal and the safety rules behind it, using a window opened with the demo flag. The
 * removal tests look up nodes in the scan tree by path, call Remove with picked paths, and then
 * check the tree's totals, category sizes, liveness flags, the treemap view, the Scan card and the
 * notices. A table of paths checks the verdict and reason that Safety.Check gives in demo mode.
 */
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class RemovalTests
    {
        /// <summary>
        /// Name is the text after the last backslash, so "C:\Users\Sam\Downloads\GX010231.MP4"
        /// gives "GX010231.MP4". A path with a trailing backslash gives an empty name, and a path
        /// with no backslash gives the whole path.
        /// </summary>
        private static PickFile Pick(string path)
        {
            return new PickFile { Path = path, Name = path.Substring(path.LastIndexOf('\\') + 1) };
        }

        [Fact]
        public void DemoRemovalTakesAFileAndAFolderOutOfEveryTotal()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                ScanTree t = w.Tree;
                var map = Helpers.All(w).OfType<TreemapCard>().Single();
                int sam = t.FindDir(@"C:\Users\Sam"), dl = t.FindDir(@"C:\Users\Sam\Downloads");
                int course = t.FindDir(@"C:\Users\Sam\Downloads\Course videos");
                int clip = t.FindFile(@"C:\Users\Sam\Downloads\GX010231.MP4");
                // The expected drop is the folder's size plus the clip's size. Both ancestors and
                // the video category must each fall by exactly this amount, so the test treats all
                // removed bytes as video.
                long gone = t.DSize[course] + t.FSize[clip];
                long root = t.TotalSize, samSize = t.DSize[sam], dlSize = t.DSize[dl], video = t.CatSize[Cat.Video];
                // One file is subtracted for the clip, on top of the folder's own file count.
                int files = t.TotalFiles - t.DFiles[course] - 1;
                // The map is pointed inside the folder about to go, so the test can see where its
                // view moves.
                map.ShowDir(course);

                w.Remove(new List<PickFile> { Pick(@"C:\Users\Sam\Downloads\GX010231.MP4"), Pick(@"C:\Users\Sam\Downloads\Course videos") });

                Assert.Equal(root - gone, t.TotalSize);
                Assert.Equal(samSize - gone, t.DSize[sam]);
                Assert.Equal(dlSize - gone, t.DSize[dl]);
                Assert.Equal(files, t.TotalFiles);
                Assert.Equal(video - gone, t.CatSize[Cat.Video]);
                Assert.False(t.FileAlive(clip));
                Assert.False(t.DirAlive(course));
                // The map was inside the removed folder and lands in its parent.
                Assert.Equal(dl, map.View);
                // The Scan card's Size row must show the new total, formatted by Fmt.Bytes.
                Assert.Equal(Fmt.Bytes(t.TotalSize), Helpers.Row(Helpers.Card<KeyValueCard>(w, "Scan"), "Size"));
                Assert.Contains(Helpers.All(w).OfType<NoticeCard>(), n => n.Visible && n.HasContent);
            }
        }

        [Fact]
        public void BlockedPathIsNotRemoved()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                ScanTree t = w.Tree;
                long root = t.TotalSize;
                // A blocked pick must leave the total and the folder untouched, and must still
                // raise a notice.
                w.Remove(new List<PickFile> { Pick(@"C:\Windows") });
                Assert.Equal(root, t.TotalSize);
                Assert.True(t.DirAlive(t.FindDir(@"C:\Windows")));
                Assert.Contains(Helpers.All(w).OfType<NoticeCard>(), n => n.Visible && n.HasContent);
            }
        }

        /// <summary>
        /// A "\\server" path is blocked, but a "\\?\C:" path to a user's video is allowed.
        /// </summary>
        [Theory]
        [InlineData(@"C:\", "Block")]
        [InlineData(@"D:", "Block")]
        [InlineData(@"\\server\share\file.txt", "Block")]
        [InlineData(@"C:\pagefile.sys", "Block")]
        [InlineData(@"C:\$Recycle.Bin", "Block")]
        [InlineData(@"C:\Windows\Temp\a.tmp", "Block")]
        [InlineData(@"D:\Windows.old\x", "Block")]
        [InlineData(@"C:\Users", "Block")]
        [InlineData(@"C:\Users\Sam", "Block")]
        [InlineData(@"C:\Users\Sam\Downloads", "Block")]
        [InlineData(@"C:\Users\Sam\Pictures\", "Block")]
        [InlineData(@"C:\Users\Sam\AppData\Local", "Block")]
        [InlineData(@"C:\Program Files", "Block")]
        [InlineData(@"C:\Program Files\Tool\tool.exe", "Warn")]
        [InlineData(@"C:\Program Files (x86)\Old", "Warn")]
        [InlineData(@"C:\Users\Sam\AppData\Local\Temp", "Warn")]
        [InlineData(@"C:\ProgramData\Package Cache\setup.exe", "Warn")]
        [InlineData(@"C:\Users\Sam\Downloads\setup.exe", "Ok")]
        [InlineData(@"D:\Games\big.pak", "Ok")]
        [InlineData(@"\\?\C:\Users\Sam\Videos\clip.mp4", "Ok")]
        public void SafetyRulesInDemoMode(string path, string expected)
        {
            string reason;
            Assert.Equal(expected, Safety.Check(path, true, out reason).ToString());
            // A reason is given for Block and Warn, and is null only for Ok.
            Assert.Equal(expected == "Ok", reason == null);
        }
    }
}
