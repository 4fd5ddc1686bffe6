/*
 * Finds groups of files with identical content in a ScanTree by narrowing candidates in three
 * passes. Eligible files are grouped by size, each size group is split by a SHA-1 of up to the
 * first 64 KB, and the survivors are split by a SHA-1 of the whole file. Each pass drops groups
 * with fewer than two members, so the costlier later passes read only files that could still
 * match. Phase, Done and Total change as the passes run so another thread can show progress. Stop
 * makes the first two passes return an empty list and cuts the last pass's results short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace LanmeLio.Space
{
    /// <summary>
    /// Finds duplicate files: first by size, then by a hash of the first 64 KB, last by a
    /// hash of the whole content. Small, removed and cloud files are skipped, and so are
    /// system folders and app folders outside ProgramData.
    /// </summary>
    sealed class DuplicateFinder
    {
        /// <summary>
        /// Sizes are in bytes: a 999,999-byte file is excluded, while a 1,000,000-byte file is
        /// kept.
        /// </summary>
        public const long MinSize = 1000000;
        const int PartialBytes = 65536;

        /// <summary>
        /// Volatile so that a Stop call from another thread is seen by the running loops.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Read through Interlocked so readers on other threads never see a torn 64-bit value. In
        /// phase 1 these count files, and in phase 2 they count bytes.
        /// </summary>
        long done, total;
        volatile int phase; // 0 size, 1 head-hash, 2 full-hash
        int candidates;

        public void Stop() { cancel = true; }
        public bool Cancelled { get { return cancel; } }
        public int Phase { get { return phase; } }
        public int Candidates { get { return candidates; } }
        public long Done { get { return Interlocked.Read(ref done); } }
        public long Total { get { return Interlocked.Read(ref total); } }

        public static bool Excluded(ScanTree t, int f)
        {
            // A removed file or one whose data is in the cloud is excluded.
            if ((t.FFlags[f] & (ScanTree.FileRemoved | ScanTree.FileCloud)) != 0) return true;
            if (t.FSize[f] < MinSize) return true;
            int d = t.FDir[f];
            // The system context is always excluded. The apps context is excluded only outside a
            // top-level ProgramData.
            return t.DCtx[d] == Cat.CtxSystem
                || (t.DCtx[d] == Cat.CtxApps && !IsProgramData(t, d));
        }

        static bool IsProgramData(ScanTree t, int d)
        {
            // Climbs parents until the next parent index is 0 or less, so x ends on the top-level
            // directory just under the root. For d equal to 0 the result is false.
            int x = d;
            while (x > 0 && t.DParent[x] > 0) x = t.DParent[x];
            return x > 0 && string.Equals(t.DName[x], "ProgramData", StringComparison.OrdinalIgnoreCase);
        }

        public List<DupGroup> Run(ScanTree t)
        {
            phase = 0;
            var bySize = new Dictionary<long, List<int>>();
            for (int i = 0; i < t.FileCount; i++)
            {
                if (Excluded(t, i)) continue;
                List<int> l;
                if (!bySize.TryGetValue(t.FSize[i], out l)) { l = new List<int>(2); bySize[t.FSize[i]] = l; }
                l.Add(i);
            }
            // Only a size shared by two or more files can hold duplicates.
            var sizeGroups = bySize.Values.Where(l => l.Count > 1).ToList();
            candidates = sizeGroups.Sum(l => l.Count);
            if (cancel) return new List<DupGroup>();

            phase = 1;
            Interlocked.Exchange(ref total, candidates);
            // In this phase, done goes up once per file tried, including files that could not be
            // read.
            Interlocked.Exchange(ref done, 0);
            var heads = new List<List<int>>();
            using (var sha = SHA1.Create())
            {
                byte[] buf = new byte[PartialBytes];
                foreach (var g in sizeGroups)
                {
                    if (cancel) break;
                    var byHead = new Dictionary<string, List<int>>();
                    var ids = new HashSet<string>();
                    foreach (int f in g)
                    {
                        if (cancel) break;
                        string id;
                        string h = HashHead(t.FilePath(f), sha, buf, out id);
                        Interlocked.Increment(ref done);
                        // Skips unreadable files and any second path with the same volume and
                        // index, so hardlinks within a size group are not reported as copies. A
                        // file with no identity is never skipped this way.
                        if (h == null || (id != null && !ids.Add(id))) continue;
                        List<int> l;
                        if (!byHead.TryGetValue(h, out l)) { l = new List<int>(2); byHead[h] = l; }
                        l.Add(f);
                    }
                    heads.AddRange(byHead.Values.Where(l => l.Count > 1));
                }
            }
            if (cancel) return new List<DupGroup>();

            phase = 2;
            // Progress is in bytes, so a group of 3 files of 2,000,000 bytes adds 6,000,000. The
            // first member's size stands for all of them, since every group came from one size
            // bucket.
            long work = heads.Sum(g => (long)g.Count * t.FSize[g[0]]);
            Interlocked.Exchange(ref total, work);
            Interlocked.Exchange(ref done, 0);
            var res = new List<DupGroup>();
            using (var sha = SHA1.Create())
            {
                byte[] buf = new byte[1 << 20];
                foreach (var g in heads)
                {
                    if (cancel) break;
                    var byHash = new Dictionary<string, List<int>>();
                    foreach (int f in g)
                    {
                        if (cancel) break;
                        string h = HashFull(t.FilePath(f), sha, buf);
                        if (h == null) continue;
                        List<int> l;
                        if (!byHash.TryGetValue(h, out l)) { l = new List<int>(2); byHash[h] = l; }
                        l.Add(f);
                    }
                    foreach (var same in byHash.Values.Where(x => x.Count > 1))
                    {
                        var gr = new DupGroup(t.FSize[same[0]]);
                        // Files are listed by FTime, smallest first.
                        gr.Files.AddRange(same.OrderBy(f => t.FTime[f]));
                        res.Add(gr);
                    }
                }
            }
            // Also runs after a cancel in this phase, so the partial groups are still sorted.
            return res.OrderByDescending(g => g.Wasted).ToList();
        }

        /// <summary>
        /// Hashes the first 64 KB and returns the file identity (volume, index), so hardlinks to the same file are counted once.
        /// </summary>
        static string HashHead(string path, HashAlgorithm sha, byte[] buf, out string id)
        {
            id = null;
            try
            {
                using (var fs = Win32.OpenRead(path, 4096))
                {
                    if (fs == null) return null;
                    Win32.ByHandleInfo bhi;
                    // If this call fails, id stays null and the caller does no hardlink check for
                    // this file.
                    if (Win32.GetFileInformationByHandle(fs.SafeFileHandle, out bhi))
                        id = bhi.VolumeSerial.ToString("X8") + ":" + bhi.IndexHigh.ToString("X8") + bhi.IndexLow.ToString("X8");
                    int got = 0, n;
                    while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
                    return Convert.ToBase64String(sha.ComputeHash(buf, 0, got));
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        string HashFull(string path, HashAlgorithm sha, byte[] buf)
        {
            try
            {
                using (var fs = Win32.OpenRead(path, 4096))
                {
                    if (fs == null) return null;
                    // The same hash object is reused for every file, so its state is reset before
                    // each file.
                    sha.Initialize();
                    int n;
                    while (true)
                    {
                        // Checked before each 1 MB block. A cancel returns null, so the caller
                        // drops the file.
                        if (cancel) return null;
                        if ((n = fs.Read(buf, 0, buf.Length)) <= 0) break;
                        sha.TransformBlock(buf, 0, n, null, 0);
                        Interlocked.Add(ref done, n);
                    }
                    // The empty final block finishes the hash so that sha.Hash is valid.
                    sha.TransformFinalBlock(buf, 0, 0);
                    return Convert.ToBase64String(sha.Hash);
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Demo groups match by (lowercased) name+size instead of by content.
        /// </summary>
        public static List<DupGroup> DemoGroups(ScanTree t)
        {
            // Reads no file data, so there is no content or hardlink check. For example,
            // "Photo.JPG" at 2,500,000 bytes gets the key "photo.jpg|2500000".
            var g = new Dictionary<string, DupGroup>();
            for (int i = 0; i < t.FileCount; i++)
            {
                if (Excluded(t, i)) continue;
                string key = t.FName[i].ToLowerInvariant() + "|" + t.FSize[i];
                DupGroup gr;
                if (!g.TryGetValue(key, out gr)) { gr = new DupGroup(t.FSize[i]); g[key] = gr; }
                gr.Files.Add(i);
            }
            return g.Values.Where(x => x.Files.Count > 1).OrderByDescending(x => x.Wasted).ToList();
        }
    }
}
