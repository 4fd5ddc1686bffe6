/*
 * Measures three cheap cleanup spots, the temp folders, the Recycle Bin and Downloads, into one
 * QuickWinsResult. While summing Downloads it also collects old .exe and .msi files. Measure
 * drives the work and calls FolderSize, an iterative walk with an optional per-file callback, both
 * for the totals and for the installer list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanmeLio.Space
{
    // A quick summary of three places that are cheap to measure: TEMP, the Recycle Bin
    // and ~/Downloads. The Downloads scan keeps the list of old installers it finds along
    // the way. A value of -1 means the amount could not be measured.
    internal sealed class QuickWinsResult
    {
        /// <summary>
        /// Only the byte fields start at -1; the matching counts stay 0 when nothing was measured.
        /// </summary>
        public long TempBytes = -1, TempFiles;
        public long RecycleBytes = -1, RecycleItems;
        public string Downloads;
        public long DownloadsBytes = -1, DownloadsFiles;
        /// <summary>
        /// Sum of the sizes in Installers.
        /// </summary>
        public long InstallerBytes;
        public readonly List<PickFile> Installers = new List<PickFile>();
    }

    internal static class QuickWins
    {
        // Downloads installers are suggested only once they are this old.
        public const int InstallerAgeDays = 30;

        public static QuickWinsResult Measure()
        {
            Win32.QuietErrors();
            QuickWinsResult r = new QuickWinsResult();

            long files;
            List<string> temp = new List<string>();
            string t = Path.GetTempPath();
            // Both the user temp path, trimmed of its trailing backslash, and SystemRoot\Temp are
            // summed; a missing one adds 0, since FolderSize skips a folder it can't open.
            if (!string.IsNullOrEmpty(t)) temp.Add(t.TrimEnd('\\'));
            string windir = Environment.GetEnvironmentVariable("SystemRoot");
            if (!string.IsNullOrEmpty(windir)) temp.Add(Path.Combine(windir, "Temp"));
            long tempBytes = 0, tempFiles = 0;
            foreach (string path in temp)
            {
                tempBytes += FolderSize(path, out files, null);
                tempFiles += files;
            }
            // Set even when neither folder could be read, so 0 can mean unreadable as well as
            // empty.
            r.TempBytes = tempBytes; r.TempFiles = tempFiles;

            long rbBytes, rbItems;
            // When the size query fails, the Recycle Bin fields stay at -1 and 0.
            if (Win32.RecycleBinSize(out rbBytes, out rbItems)) { r.RecycleBytes = rbBytes; r.RecycleItems = rbItems; }

            // The known-folder location comes first and the profile's Downloads is only the
            // fallback; if neither exists, the Downloads fields stay unmeasured.
            r.Downloads = Win32.KnownFolder(Win32.FolderDownloads);
            if (string.IsNullOrEmpty(r.Downloads))
                r.Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(r.Downloads))
            {
                // The cutoff is 30 days before now in local time; a file qualifies only when it is
                // strictly older and its time is known, not MinValue.
                DateTime old = DateTime.Now.AddDays(-InstallerAgeDays);
                r.DownloadsBytes = FolderSize(r.Downloads, out files, delegate(string path, string name, long size, DateTime time)
                {
                    string ext = Cat.Ext(name);
                    if ((ext == "exe" || ext == "msi") && time < old && time > DateTime.MinValue)
                    {
                        r.Installers.Add(new PickFile { Path = path, Name = name, Folder = Path.GetDirectoryName(path), Size = size, Modified = time });
                        r.InstallerBytes += size;
                    }
                });
                r.DownloadsFiles = files;
                // Largest first, so the biggest installers head the list.
                r.Installers.Sort((a, b) => b.Size.CompareTo(a.Size));
            }
            return r;
        }

        // Plain directory walk: ignores .. and . entries and name-surrogate reparse points
        // (links and junctions), never fatal on a denied folder. onFile (path, name, size,
        // write time) is called for every file. Not recursive, so a very deep tree cannot
        // run the stack out.
        public static long FolderSize(string root, out long fileCount, Action<string, string, long, DateTime> onFile)
        {
            long total = 0; fileCount = 0;
            // An explicit stack replaces recursion, so subfolders are read depth first from the
            // most recently found.
            Stack<string> stack = new Stack<string>();
            stack.Push(Win32.LongPath(root));
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                Win32.FindData d;
                IntPtr h = Win32.FindFirstFileExW(Win32.Combine(dir, "*"), Win32.FindExInfoBasic, out d,
                                                  Win32.FindExSearchNameMatch, IntPtr.Zero, Win32.FindFirstExLarge);
                // A missing or unreadable folder is skipped, adding nothing.
                if (h == Win32.InvalidHandle) continue;
                try
                {
                    do
                    {
                        string name = d.Name;
                        if (name == "." || name == "..") continue;
                        // Name-surrogate reparse points are neither followed nor counted, so a
                        // junction to elsewhere can't inflate the total or loop.
                        if ((d.Attributes & Win32.ReparsePoint) != 0 && (d.Reserved0 & Win32.ReparseTagNameSurrogate) != 0) continue;
                        if ((d.Attributes & Win32.Directory) != 0) stack.Push(Win32.Combine(dir, name));
                        else
                        {
                            // The two 32-bit halves form the 64-bit size, e.g. SizeHigh 1 and
                            // SizeLow 0 give 4294967296 bytes.
                            long size = ((long)d.SizeHigh << 32) | d.SizeLow;
                            total += size; fileCount++;
                            if (onFile != null) onFile(Win32.ShortForm(Win32.Combine(dir, name)), name, size, Win32.FromFileTime(d.WriteLow, d.WriteHigh));
                        }
                    } while (Win32.FindNextFileW(h, out d));
                }
                finally { Win32.FindClose(h); }
            }
            return total;
        }
    }
}
