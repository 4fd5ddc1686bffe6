using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// Windows Forms wants one thread at a time here.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Space.Tests
{
    internal static class Helpers
    {
        // The window as Program.Main builds it, shown, with its first background work done.
        public static MainWindow Open(params string[] args)
        {
            AppInfo.Init("LanmeLio Disk Space Analyzer", "space", "1.0");
            var w = new MainWindow(args);
            w.Show();
            Pump(() => Card<ItemsCard>(w, "Drives").Visible);
            return w;
        }

        public static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!until())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for the window");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Card<T>(Control w, string title) where T : CardBase
        {
            return All(w).OfType<T>().First(c => c.Title == title);
        }

        // What a card keeps to itself but paints, read as the test's way of looking at it.
        public static T Field<T>(object card, string name)
        {
            return (T)card.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(card);
        }

        public static string Row(KeyValueCard card, string label)
        {
            return card.Rows.First(r => r.Label == label).Value;
        }

        // A folder of the test's own, removed again when the test is done.
        public sealed class TempDir : IDisposable
        {
            public TempDir()
            {
                Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "space-test-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path);
            }

            public string Path { get; private set; }

            public string File(string relative, long size)
            {
                string p = System.IO.Path.Combine(Path, relative);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
                using (var f = new FileStream(p, FileMode.Create))
                {
                    byte[] block = new byte[Math.Min(size, 1 << 20)];
                    new Random(relative.GetHashCode()).NextBytes(block);
                    for (long left = size; left > 0; left -= block.Length) f.Write(block, 0, (int)Math.Min(left, block.Length));
                }
                return p;
            }

            public void Dispose()
            {
                try { Directory.Delete(Path, true); } catch (IOException) { }
            }
        }
    }
}
