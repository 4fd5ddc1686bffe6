/*
 * Groups file indexes of one size; Wasted counts every copy after the first, so three 10-byte
 * files waste 20.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.Space
{
    internal sealed class DupGroup
    {
        public DupGroup(long size) { Size = size; Files = new List<int>(); }
        public long Size { get; private set; }
        public List<int> Files { get; private set; }
        public long Wasted { get { return Size * Math.Max(0, Files.Count - 1); } }
    }
}
