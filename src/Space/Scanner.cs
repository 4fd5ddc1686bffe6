/*
 * Scanner walks a folder tree with worker threads that take folders from one shared stack. Each
 * worker reads a folder into its reused Local buffers in Enumerate, then Commit copies the result
 * into the ScanTree under the lock, appends the subfolders as one contiguous block and pushes them
 * as new work. Run seeds the root, waits for every worker, marks folders left unread as partial,
 * and only then calls Finish to roll sizes up. The lock guards the stack, the active count, the
 * tree, the name dictionary and the threshold, while the progress counters use Interlocked so they
 * can be read at any time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanmeLio.Space
{
    /// <summary>
    /// Multi-threaded disk walker. Each worker owns local buffers for the folder it is
    /// currently reading; finished folders are committed into the shared tree under one
    /// lock per folder, with no per-file locking. Totals are kept on the folders and rolled
    /// up once at the end.
    /// </summary>
    internal sealed class Scanner
    {
        /// <summary>
        /// Together with CompactAt, once more than 250000 file records are kept, the threshold is
        /// multiplied by four up to this cap: 65536 becomes 262144, then 1048576 is capped to
        /// 1000000.
        /// </summary>
        private const long MaxThreshold = 1000000L;
        private const int CompactAt = 250000;

        private ScanTree tree;
        private readonly object sync = new object();
        private readonly Stack<Work> stack = new Stack<Work>();
        /// <summary>
        /// Interns short folder names so repeated names share one string instance; it is limited to
        /// 2000000 entries and cleared after the scan.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Counts workers between popping a folder and committing it; an empty stack with active
        /// above zero means children may still be pushed.
        /// </summary>
        private int active;
        private volatile bool cancel;
        private long files, bytes, dirsDone;
        private volatile string current;
        private Stopwatch watch;
        private long cluster = 4096;
        /// <summary>
        /// Enumerate reads this without the lock, so it can be raised before that folder commits;
        /// Commit checks each file against it again.
        /// </summary>
        private long threshold = 65536L;

        public long Files { get { return Interlocked.Read(ref files); } }
        public long Bytes { get { return Interlocked.Read(ref bytes); } }
        public long Folders { get { return Interlocked.Read(ref dirsDone); } }
        public string Current { get { return current; } }
        public TimeSpan Elapsed { get { return watch != null ? watch.Elapsed : TimeSpan.Zero; } }
        public bool Cancelled { get { return cancel; } }

        public void Stop()
        {
            cancel = true;
            // Pulsing under the lock wakes workers blocked in Monitor.Wait so they see cancel and
            // leave.
            lock (sync) { Monitor.PulseAll(sync); }
        }

        public ScanTree Run(string rootPath, int threadCount)
        {
            Win32.QuietErrors();
            watch = Stopwatch.StartNew();
            tree = new ScanTree(rootPath);
            tree.FileThreshold = threshold;
            cluster = Win32.ClusterSize(rootPath);

            byte rootCtx = Cat.RootContext(rootPath);
            // The root must be index 0, because the tree's rollup sweeps down to index 1 and its
            // upward walks stop at 0.
            int root = tree.AddDir(rootPath, 0, rootCtx);
            stack.Push(new Work { Index = root, Path = Win32.LongPath(rootPath), Ctx = rootCtx });

            // Thread count is kept between 1 and 16.
            int threads = Math.Max(1, Math.Min(16, threadCount));
            var workers = new Thread[threads];
            for (int i = 0; i < threads; i++)
            {
                workers[i] = new Thread(Worker) { IsBackground = true, Name = "scan-" + i };
                workers[i].Start();
            }
            // Join returns only once every worker has left its loop, which needs either cancel or
            // an empty stack with no folder in progress.
            foreach (var t in workers) t.Join();

            lock (sync)
            {
                tree.Partial = cancel;
                while (stack.Count > 0) tree.DFlags[stack.Pop().Index] |= ScanTree.FlagPartial;
                names.Clear();                        // release the sharing dictionary
            }
            // Finish must come after the last commit, since it derives all rolled-up sizes and
            // dominant categories from the committed own totals.
            tree.Finish();
            watch.Stop();
            tree.Elapsed = watch.Elapsed;
            return tree;
        }

        private struct Work { public int Index; public string Path; public byte Ctx; }

        /// <summary>All per-folder buffers, reused across folders on one thread.</summary>
        private sealed class Local
        {
            public readonly List<string> Dirs = new List<string>();
            public readonly List<byte> DirCtx = new List<byte>();
            public readonly List<string> FNames = new List<string>();
            public readonly List<long> FSizes = new List<long>();
            public readonly List<long> FAllocs = new List<long>();
            public readonly List<long> FTimes = new List<long>();
            public readonly List<byte> FCats = new List<byte>();
            public readonly List<byte> FFlags = new List<byte>();
            /// <summary>
            /// Unlike the file lists, these cover every file in the folder, including those below
            /// the threshold.
            /// </summary>
            public readonly long[] CatSize = new long[Cat.Count];
            public readonly int[] CatCount = new int[Cat.Count];
            public long OwnSize, OwnAlloc, SmallSize;
            public int OwnFiles, SmallCount, Links;
            public bool Unreadable, Partial;

            public void Reset()
            {
                Dirs.Clear(); DirCtx.Clear();
                FNames.Clear(); FSizes.Clear(); FAllocs.Clear(); FTimes.Clear(); FCats.Clear(); FFlags.Clear();
                Array.Clear(CatSize, 0, CatSize.Length); Array.Clear(CatCount, 0, CatCount.Length);
                OwnSize = OwnAlloc = SmallSize = 0; OwnFiles = SmallCount = Links = 0; Unreadable = Partial = false;
            }
        }

        private void Worker()
        {
            var local = new Local();
            for (;;)
            {
                Work w;
                lock (sync)
                {
                    while (stack.Count == 0 && active > 0 && !cancel) Monitor.Wait(sync);
                    // The wake-up is passed on before leaving so other waiting workers also
                    // recheck and exit.
                    if (cancel || stack.Count == 0) { Monitor.PulseAll(sync); break; }
                    w = stack.Pop();
                    active++;
                }
                local.Reset();
                // A failure still reaches Commit, which decrements active; without that, the other
                // workers would wait forever.
                try { Enumerate(w, local); }
                catch (Exception) { local.Unreadable = true; }
                Commit(w, local);
            }
        }

        private void Enumerate(Work w, Local l)
        {
            current = w.Path;
            // A path that already ends in a backslash, such as "C:\", gets just "*".
            string pattern = w.Path.EndsWith("\\", StringComparison.Ordinal)
                ? w.Path + "*" : w.Path + "\\*";
            Win32.FindData fd;
            IntPtr h = Win32.FindFirstFileExW(pattern, Win32.FindExInfoBasic, out fd,
                                              Win32.FindExSearchNameMatch, IntPtr.Zero, Win32.FindFirstExLarge);
            if (h == Win32.InvalidHandle)
            {
                int err = Marshal.GetLastWin32Error();
                // An error code of 2 leaves the folder unmarked; any other failure marks it
                // unreadable.
                if (err != 2) l.Unreadable = true;
                return;
            }
            // Only children of a drive root are told they sit at the root when their context is
            // chosen.
            bool root = w.Index == 0 && tree.IsDriveRoot;
            // The threshold is read once per folder.
            long th = threshold;
            try
            {
                do
                {
                    if (cancel) { l.Partial = true; break; }
                    string name = fd.Name;
                    if (name == "." || name == "..") continue;
                    uint attr = fd.Attributes;
                    bool reparse = (attr & Win32.ReparsePoint) != 0;
                    // Name-surrogate reparse points are counted and skipped, so their targets are
                    // neither walked nor counted here.
                    if (reparse && (fd.Reserved0 & Win32.ReparseTagNameSurrogate) != 0) { l.Links++; continue; }
                    if ((attr & Win32.Directory) != 0)
                    {
                        l.Dirs.Add(name);
                        l.DirCtx.Add(Cat.ChildContext(w.Ctx, root, name));
                        continue;
                    }
                    // The 64-bit size is rebuilt from its high and low 32-bit halves.
                    long size = (long)((ulong)fd.SizeHigh << 32 | fd.SizeLow);
                    long alloc; byte flags = 0;
                    // Files whose data sits elsewhere get an allocation of 0 and the cloud flag.
                    if ((attr & (Win32.Offline | Win32.RecallOnOpen | Win32.RecallOnDataAccess)) != 0)
                    {
                        alloc = 0; flags |= ScanTree.FileCloud;
                    }
                    else if ((attr & (Win32.Compressed | Win32.SparseFile)) != 0 ||
                             (reparse && fd.Reserved0 == Win32.ReparseTagWof))
                    {
                        alloc = Win32.CompressedSize(Win32.Combine(w.Path, name), cluster);
                        // A negative result means the compressed size could not be read, so the
                        // logical size rounded up to the cluster is used.
                        if (alloc < 0) alloc = Win32.RoundUp(size, cluster);
                    }
                    else alloc = Win32.RoundUp(size, cluster);

                    byte cat = Cat.Of(name, w.Ctx);
                    l.OwnFiles++;
                    l.OwnSize += size; l.OwnAlloc += alloc;
                    // Every file enters the category breakdown whatever its size, so the folder's
                    // pool entries include small files.
                    l.CatSize[cat] += size; l.CatCount[cat]++;
                    if (size >= th)
                    {
                        l.FNames.Add(name); l.FSizes.Add(size); l.FAllocs.Add(alloc);
                        l.FTimes.Add((long)((ulong)fd.WriteHigh << 32 | fd.WriteLow));
                        l.FCats.Add(cat); l.FFlags.Add(flags);
                    }
                    else { l.SmallSize += size; l.SmallCount++; }
                } while (Win32.FindNextFileW(h, out fd));
            }
            finally
            {
                Win32.FindClose(h);
            }
        }

        private void Commit(Work w, Local l)
        {
            // Progress totals are updated outside the lock; they count own files only.
            Interlocked.Add(ref files, l.OwnFiles);
            Interlocked.Add(ref bytes, l.OwnSize);
            Interlocked.Increment(ref dirsDone);

            lock (sync)
            {
                var t = tree;
                int d = w.Index;
                if (l.Unreadable) { t.DFlags[d] |= ScanTree.FlagUnreadable; t.Unreadable++; }
                if (l.Partial) t.DFlags[d] |= ScanTree.FlagPartial;
                t.SkippedLinks += l.Links;

                t.DOwnSize[d] = l.OwnSize;
                t.DOwnAlloc[d] = l.OwnAlloc;
                t.DOwnFiles[d] = l.OwnFiles;
                t.SetCats(d, l.CatSize, l.CatCount);

                int firstFile = t.FileCount;
                int added = 0;
                long small = l.SmallSize;
                int smallN = l.SmallCount;
                for (int i = 0; i < l.FNames.Count; i++)
                {
                    // Files that passed the threshold read in Enumerate but fall below a
                    // since-raised one join the small totals instead.
                    if (l.FSizes[i] < threshold) { small += l.FSizes[i]; smallN++; continue; }
                    t.AddFile(l.FNames[i], d, l.FSizes[i], l.FAllocs[i], l.FTimes[i], l.FCats[i], l.FFlags[i]);
                    added++;
                }
                t.DFirstFile[d] = firstFile;
                t.DFileCount[d] = added;
                t.DSmallSize[d] = small;
                t.DSmallCount[d] = smallN;

                // Children take the next free indexes as one contiguous block, so each child index
                // is higher than its parent's.
                int firstChild = t.DirCount;
                for (int i = 0; i < l.Dirs.Count; i++)
                {
                    string nm = l.Dirs[i];
                    // Only names of at most 24 characters are interned.
                    if (nm.Length <= 24)
                    {
                        string shared;
                        if (names.TryGetValue(nm, out shared)) nm = shared;
                        else if (names.Count < 2000000) names[nm] = nm;
                    }
                    t.AddDir(nm, d, l.DirCtx[i]);
                }
                t.DFirstChild[d] = firstChild;
                t.DChildCount[d] = l.Dirs.Count;

                // After a cancel, children are still added to the tree so the block stays
                // complete, but they are not queued and are marked partial.
                if (cancel)
                {
                    for (int i = 0; i < l.Dirs.Count; i++) t.DFlags[firstChild + i] |= ScanTree.FlagPartial;
                }
                else
                {
                    // Pushing in reverse puts the first child on top, so siblings are popped in
                    // listing order.
                    for (int i = l.Dirs.Count - 1; i >= 0; i--)
                        stack.Push(new Work { Index = firstChild + i,
                                              Path = Win32.Combine(w.Path, l.Dirs[i]), Ctx = l.DirCtx[i] });
                }
                if (t.FileCount > CompactAt && threshold < MaxThreshold)
                {
                    // A huge tree would hold tens of millions of file records; grow the
                    // threshold and trim the ones already gathered. Cheap and rare.
                    threshold = Math.Min(MaxThreshold, threshold * 4);
                    // Compact needs the kept files grouped by folder, which holds because each
                    // commit appends one folder's files as a block.
                    t.Compact(threshold);
                }
                active--;
                // Waiters are woken when new work appears or when everything is done, so they can
                // take a folder or exit.
                if (l.Dirs.Count > 0 || (active == 0 && stack.Count == 0))
                    Monitor.PulseAll(sync);
            }
        }
    }
}
