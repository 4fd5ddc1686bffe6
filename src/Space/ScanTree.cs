using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanmeLio.Space
{
    /// <summary>
    /// Structure-of-arrays tree for tens of millions of items. A folder appends its subfolders
    /// as a contiguous block, so a node is just an index; sizes are rolled up once at the end
    /// before anyone asks. Every file at or above the gather threshold is kept.
    /// </summary>
    internal sealed class ScanTree
    {
        // Folder
        public int DirCount;
        public string[] DName;
        public int[] DParent;                 // -1 for the root
        public int[] DFirstChild, DChildCount;
        public int[] DFirstFile, DFileCount;
        public int[] DOwnFiles, DFiles, DDirs;
        public int[] DSmallCount;
        public int[] DFirstCat;               // into the tree's category pool
        public long[] DOwnSize, DOwnAlloc, DSize, DAlloc, DSmallSize;
        public byte[] DFlags;                 // ScanTree.FlagRemoved / FlagGone / FlagUnreadable / FlagPartial
        public byte[] DCtx;                   // context handed to Cat.Of for files here
        public byte[] DDomCat;                // biggest category by size, folder included
        public byte[] DCatN;                  // pool entries counted
        // The pool: a folder's own files broken down by type. Appending, so folders
        // finished in any order; up to nine entries each.
        public int CatEntries;
        public byte[] ECat;
        public long[] ESize;
        public int[] ECount;

        // File (only those at or above the threshold are kept)
        public int FileCount;
        public string[] FName;
        public int[] FDir;
        public long[] FSize, FAlloc, FTime;
        public byte[] FCat;
        public byte[] FFlags;

        // Scan-level
        public string RootPath;
        public bool IsDriveRoot;
        public long FileThreshold = 65536L;
        public bool Partial, IsDemo;
        public int Unreadable, SkippedLinks;
        public TimeSpan Elapsed;
        public long DriveTotal, DriveFree;
        public string DriveName;

        // Types: bytes and items over the whole tree, summed from each folder's own breakdown.
        public readonly long[] CatSize = new long[Cat.Count];
        public readonly long[] CatCount = new long[Cat.Count];

        public const byte FlagUnreadable = 1;
        public const byte FlagRemoved = 2;
        public const byte FlagGone = 4;
        public const byte FlagPartial = 8;     // folder never opened or not read to the end (scan stopped early)
        public const byte FileRemoved = 1;
        public const byte FileCloud = 2;

        public ScanTree(string rootPath)
        {
            RootPath = rootPath;
            // Treats only paths like "C:\" as a drive root: at most 3 chars ending in ":\".
            IsDriveRoot = rootPath != null && rootPath.Length <= 3 && rootPath.EndsWith(":\\", StringComparison.Ordinal);
            ResizeDirs(4096);
            ResizeFiles(4096);
            ResizeCats(8192);
        }

        // ----- totals -----
        public long TotalSize { get { return DirCount > 0 ? DSize[0] : 0; } }
        public long TotalAlloc { get { return DirCount > 0 ? DAlloc[0] : 0; } }
        public int TotalFiles { get { return DirCount > 0 ? DFiles[0] : 0; } }
        public int TotalDirs { get { return DirCount > 0 ? DDirs[0] : 0; } }

        // ----- building -----
        private void ResizeDirs(int n)
        {
            Array.Resize(ref DName, n); Array.Resize(ref DParent, n);
            Array.Resize(ref DFirstChild, n); Array.Resize(ref DChildCount, n);
            Array.Resize(ref DFirstFile, n); Array.Resize(ref DFileCount, n);
            Array.Resize(ref DOwnFiles, n); Array.Resize(ref DFiles, n); Array.Resize(ref DDirs, n);
            Array.Resize(ref DSmallCount, n); Array.Resize(ref DFirstCat, n);
            Array.Resize(ref DOwnSize, n); Array.Resize(ref DOwnAlloc, n); Array.Resize(ref DSize, n);
            Array.Resize(ref DAlloc, n); Array.Resize(ref DSmallSize, n);
            Array.Resize(ref DFlags, n); Array.Resize(ref DCtx, n);
            Array.Resize(ref DDomCat, n); Array.Resize(ref DCatN, n);
        }
        private void ResizeFiles(int n)
        {
            Array.Resize(ref FName, n); Array.Resize(ref FDir, n);
            Array.Resize(ref FSize, n); Array.Resize(ref FAlloc, n); Array.Resize(ref FTime, n);
            Array.Resize(ref FCat, n); Array.Resize(ref FFlags, n);
        }
        private void ResizeCats(int n)
        {
            Array.Resize(ref ECat, n); Array.Resize(ref ESize, n); Array.Resize(ref ECount, n);
        }
        /// <summary>
        /// Grows by at least 4096 or by half: 4096 becomes 8192, and 10000 becomes 15000.
        /// </summary>
        private static int Grow(int n) { return n + Math.Max(4096, n / 2); }

        public int AddDir(string name, int parent, byte ctx)
        {
            if (DirCount == DName.Length) ResizeDirs(Grow(DName.Length));
            int i = DirCount++;
            DName[i] = name;
            DParent[i] = parent;
            DCtx[i] = ctx;
            return i;
        }

        public int AddFile(string name, int dir, long size, long alloc, long time, byte cat, byte flags)
        {
            if (FileCount == FName.Length) ResizeFiles(Grow(FName.Length));
            int i = FileCount++;
            FName[i] = name;
            FDir[i] = dir;
            FSize[i] = size;
            FAlloc[i] = alloc;
            FTime[i] = time;
            FCat[i] = cat;
            FFlags[i] = flags;
            return i;
        }

        /// <summary>Store a folder's own-files breakdown: only the categories that occur.</summary>
        public void SetCats(int d, long[] sizes, int[] counts)
        {
            // Counts first so the folder's entries can be reserved and stay contiguous in the
            // pool.
            int n = 0;
            for (int c = 0; c < Cat.Count; c++) if (counts[c] > 0 || sizes[c] > 0) n++;
            if (CatEntries + n > ECat.Length) ResizeCats(Grow(Math.Max(ECat.Length, CatEntries + n)));
            DFirstCat[d] = CatEntries;
            DCatN[d] = (byte)n;
            for (int c = 0; c < Cat.Count; c++)
            {
                if (counts[c] == 0 && sizes[c] == 0) continue;
                ECat[CatEntries] = (byte)c; ESize[CatEntries] = sizes[c]; ECount[CatEntries] = counts[c];
                CatEntries++;
            }
        }

        /// <summary>A folder's own files broken down by type, into a buffer the caller owns.</summary>
        public void OwnCats(int d, long[] into)
        {
            Array.Clear(into, 0, into.Length);
            // Indexes by category, so the buffer must hold Cat.Count slots.
            for (int i = DFirstCat[d]; i < DFirstCat[d] + DCatN[d]; i++) into[ECat[i]] += ESize[i];
        }

        // ----- rollups -----
        private void AdjustCat(int d, byte cat, long size, int count)
        {
            // Does nothing if the folder has no entry for that category.
            for (int i = DFirstCat[d]; i < DFirstCat[d] + DCatN[d]; i++)
            {
                if (ECat[i] != cat) continue;
                ESize[i] += size; ECount[i] += count;
                return;
            }
        }

        /// <summary>Raise the threshold: small files are forgotten properly (their sizes already
        /// live on the folder) so the per-file arrays stay bounded on very large trees.</summary>
        public void Compact(long newThreshold)
        {
            if (newThreshold <= FileThreshold) return;
            int write = 0;
            int i = 0;
            while (i < FileCount)
            {
                int d = FDir[i];
                // Walks files folder block by folder block. The Math.Max keeps the loop advancing
                // when a folder's count is zero.
                int end = i + Math.Max(1, DFileCount[d]);
                // write never passes i, so records only move downward and none is overwritten
                // before it is read.
                int w0 = write;
                for (; i < end && i < FileCount; i++)
                {
                    if (FSize[i] >= newThreshold)
                    {
                        if (write != i)
                        {
                            FName[write] = FName[i]; FDir[write] = FDir[i]; FSize[write] = FSize[i];
                            FAlloc[write] = FAlloc[i]; FTime[write] = FTime[i];
                            FCat[write] = FCat[i]; FFlags[write] = FFlags[i];
                        }
                        write++;
                    }
                    else { DSmallSize[d] += FSize[i]; DSmallCount[d]++; }
                }
                DFirstFile[d] = w0;
                DFileCount[d] = write - w0;
            }
            // Clears names past the new end so those strings can be released.
            for (int k = write; k < FileCount; k++) FName[k] = null;
            FileCount = write;
            FileThreshold = newThreshold;
        }

        /// <summary>Every node's index is higher than its parent's, so a reverse sweep rolls
        /// children into parents once; the category rollup then runs bottom-up the same way.</summary>
        public void Finish()
        {
            int n = DirCount;
            // Trims capacity only when it exceeds the count by more than a tenth plus 64.
            if (DName.Length > n + n / 10 + 64) ResizeDirs(n + 1);
            if (FName.Length > FileCount + FileCount / 10 + 64) ResizeFiles(FileCount + 1);
            if (ECat.Length > CatEntries + CatEntries / 10 + 64) ResizeCats(CatEntries + 1);

            for (int i = 0; i < n; i++)
            {
                DSize[i] = DOwnSize[i]; DAlloc[i] = DOwnAlloc[i]; DFiles[i] = DOwnFiles[i]; DDirs[i] = 0;
            }
            // The reverse sweep relies on every child index exceeding its parent's; the root,
            // index 0, is never folded upward. Each child adds itself as one folder: a child with
            // 2 subfolders gives its parent 3.
            for (int i = n - 1; i >= 1; i--)
            {
                int p = DParent[i];
                DSize[p] += DSize[i]; DAlloc[p] += DAlloc[i];
                DFiles[p] += DFiles[i]; DDirs[p] += DDirs[i] + 1;
            }
            // A folder's pool entries already hold its own files' breakdown (see SetCats);
            // each subfolder adds its whole size under its own biggest category.
            var v = new long[Cat.Count];
            // Reverse order sets each child's DDomCat before its parent reads it.
            for (int i = n - 1; i >= 0; i--)
            {
                OwnCats(i, v);
                for (int c = DFirstChild[i]; c < DFirstChild[i] + DChildCount[i]; c++) v[DDomCat[c]] += DSize[c];
                // Starting at -1 gives an all-zero folder category 0; ties go to the lower index.
                int best = Cat.Count - 1; long bestV = -1;
                for (int c = 0; c < Cat.Count; c++) if (v[c] > bestV) { bestV = v[c]; best = c; }
                DDomCat[i] = (byte)best;
            }
            RecountCategories();
        }

        /// <summary>The ground swatches: each folder's own files, by type, summed over the
        /// whole tree. Linear in the folders; called after the scan and after a folder removal.</summary>
        public void RecountCategories()
        {
            Array.Clear(CatSize, 0, CatSize.Length);
            Array.Clear(CatCount, 0, CatCount.Length);
            for (int d = 0; d < DirCount; d++)
            {
                // Hidden folders and everything under them drop out of the type totals.
                if ((DFlags[d] & (FlagRemoved | FlagGone)) != 0) continue;
                for (int i = DFirstCat[d]; i < DFirstCat[d] + DCatN[d]; i++)
                {
                    CatSize[ECat[i]] += ESize[i]; CatCount[ECat[i]] += ECount[i];
                }
            }
        }

        public bool DirAlive(int d) { return d >= 0 && d < DirCount && (DFlags[d] & (FlagRemoved | FlagGone)) == 0; }
        public bool FileAlive(int f) { return f >= 0 && f < FileCount && (FFlags[f] & FileRemoved) == 0; }

        // ----- paths -----
        public string DirPath(int d)
        {
            if (d <= 0) return RootPath;
            var parts = new List<string>();
            for (int a = d; a > 0; a = DParent[a]) parts.Add(DName[a]);
            var sb = new StringBuilder(RootPath);
            for (int k = parts.Count - 1; k >= 0; k--)
            {
                // Avoids a doubled separator after a root that already ends in "\", as in "C:\".
                if (sb.Length == 0 || sb[sb.Length - 1] != '\\') sb.Append('\\');
                sb.Append(parts[k]);
            }
            return sb.ToString();
        }

        public string FilePath(int f) { return Win32.Combine(DirPath(FDir[f]), FName[f]); }

        /// <summary>Path below the root, or the root itself for the root folder.</summary>
        public string RelPath(int d)
        {
            if (d <= 0) return RootPath;
            var parts = new List<string>();
            for (int a = d; a > 0; a = DParent[a]) parts.Add(DName[a]);
            parts.Reverse();
            // No leading separator, so a folder two levels down reads like "A\B".
            return string.Join("\\", parts);
        }

        /// <summary>Biggest type among a folder's files below the threshold; the last
        /// category when there are none.</summary>
        public byte SmallCategory(int d)
        {
            var v = new long[Cat.Count];
            OwnCats(d, v);
            // Subtracts the kept files, leaving the share of the small ones. Removed files are
            // skipped because RemoveFile already took them out of the entries.
            for (int i = DFirstFile[d]; i < DFirstFile[d] + DFileCount[d]; i++)
                if (i < FileCount && (FFlags[i] & FileRemoved) == 0) v[FCat[i]] -= FSize[i];
            // Starting at 0 means that when nothing is positive, the last category is returned.
            int best = Cat.Count - 1; long bestV = 0;
            for (int c = 0; c < Cat.Count; c++) if (v[c] > bestV) { bestV = v[c]; best = c; }
            return (byte)best;
        }

        // ----- queries -----
        /// <summary>Largest folders, skipping ones that make up most of their parent.</summary>
        public List<int> TopFolders(int count)
        {
            var all = new List<int>();
            for (int d = 1; d < DirCount; d++)
            {
                if (!DirAlive(d) || DSize[d] == 0) continue;
                int p = DParent[d];
                // Skips a folder holding at least 75% of its parent, such as 80 of 100 GB.
                // Children of the root are always kept.
                if (p > 0 && DSize[d] >= DSize[p] * 0.75) continue;
                all.Add(d);
            }
            return all.OrderByDescending(d => DSize[d]).Take(count).ToList();
        }

        public List<int> TopFiles(int count)
        {
            var all = new List<int>();
            for (int f = 0; f < FileCount; f++) if (FileAlive(f)) all.Add(f);
            return all.OrderByDescending(f => FSize[f]).Take(count).ToList();
        }

        /// <summary>Full path -> folder or file index by walking names; case-insensitive,
        /// because Windows is.</summary>
        public bool Locate(string path, out int dir, out int file)
        {
            dir = -1; file = -1;
            if (string.IsNullOrEmpty(path) || DirCount == 0) return false;
            // Trims trailing separators so "C:\" and "C:" compare equal.
            string root = RootPath.TrimEnd('\\');
            string p = path.TrimEnd('\\');
            if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase)) { dir = 0; return true; }
            if (!p.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return false;
            // Empty parts are dropped, so doubled separators are ignored.
            string[] parts = p.Substring(root.Length + 1).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            int d = 0;
            for (int k = 0; k < parts.Length; k++)
            {
                int child = -1;
                for (int c = DFirstChild[d]; c < DFirstChild[d] + DChildCount[d]; c++)
                    if (DirAlive(c) && string.Equals(DName[c], parts[k], StringComparison.OrdinalIgnoreCase)) { child = c; break; }
                if (child >= 0) { d = child; continue; }
                // Only the last part may name a file, and only kept files above the threshold can
                // be found.
                if (k == parts.Length - 1)
                {
                    for (int i = DFirstFile[d]; i < DFirstFile[d] + DFileCount[d] && i < FileCount; i++)
                        if (FileAlive(i) && string.Equals(FName[i], parts[k], StringComparison.OrdinalIgnoreCase)) { file = i; return true; }
                }
                return false;
            }
            dir = d; return true;
        }

        public int FindDir(string path) { int d, f; return Locate(path, out d, out f) ? d : -1; }
        /// <summary>
        /// Returns -1 when the path names a folder.
        /// </summary>
        public int FindFile(string path) { int d, f; return Locate(path, out d, out f) ? f : -1; }

        // ----- modifications -----
        /// <summary>Take a file's size back out of its folder and every folder above.</summary>
        public void RemoveFile(int f)
        {
            if (!FileAlive(f)) return;
            FFlags[f] |= FileRemoved;
            int d = FDir[f];
            long size = FSize[f], alloc = FAlloc[f];
            DOwnSize[d] -= size; DOwnAlloc[d] -= alloc; DOwnFiles[d]--;
            AdjustCat(d, FCat[f], -size, -1);
            // Walks from the file's folder up to and including the root.
            for (int a = d; a >= 0; a = a == 0 ? -1 : DParent[a])
            {
                DSize[a] -= size; DAlloc[a] -= alloc; DFiles[a]--;
            }
            // Adjusts the tree-wide type totals directly instead of recounting.
            CatSize[FCat[f]] -= size; CatCount[FCat[f]]--;
        }

        /// <summary>Take a whole folder and everything in it back out of its parent. The folder
        /// is only hidden; a later rescan brings it back if it still exists.</summary>
        public void RemoveDir(int d)
        {
            if (d <= 0 || !DirAlive(d)) return;
            long size = DSize[d], alloc = DAlloc[d];
            // The removed folder counts itself among the folders taken away.
            int files = DFiles[d], dirs = DDirs[d] + 1;
            DFlags[d] |= FlagRemoved;
            int p = DParent[d];
            for (int a = p; a >= 0; a = a == 0 ? -1 : DParent[a])
            {
                DSize[a] -= size; DAlloc[a] -= alloc; DFiles[a] -= files; DDirs[a] -= dirs;
            }
            // Everything under it is gone too; sweep the whole tree once rather than walking
            // subtrees. Parents always come before their children (append order).
            for (int i = d + 1; i < DirCount; i++)
            {
                // One forward pass works because a parent's flag is always set before its children
                // are visited.
                if ((DFlags[DParent[i]] & (FlagRemoved | FlagGone)) != 0) DFlags[i] |= FlagGone;
            }
            for (int i = 0; i < FileCount; i++)
            {
                // These files are hidden without touching folder sums, since the folder's totals
                // were already subtracted above.
                if ((DFlags[FDir[i]] & (FlagRemoved | FlagGone)) != 0) FFlags[i] |= FileRemoved;
            }
            // Rather than track which files fell under which type, just recount once.
            RecountCategories();
        }
    }
}
