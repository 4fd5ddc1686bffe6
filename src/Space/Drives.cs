/*
 * Lists local fixed and removable drives and describes what their disks report about themselves.
 * List reads DriveInfo, puts the system drive first and drops drives that are not ready or are
 * empty, and ForPath matches a path's drive letter against a fresh List. Specs joins two WMI
 * storage queries, partitions and physical disks, into a map from drive letter to DiskSpec.
 * RoundToStandard and NextSize map byte counts and GB values onto fixed size tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanmeLio.Kit;

namespace LanmeLio.Space
{
    // Drives, what they say they are, and what the disk itself reports.
    internal sealed class DriveSummary
    {
        public string Root;            // "C:\"
        public string Label;
        public long Total;
        public long Free;
        public string Format;          // "NTFS"
        public DriveType Type;
        public bool IsSystem;
        public string Media;

        /// <summary>
        /// Clamped so it is never negative, and UsedFraction returns 0 for a zero or negative total
        /// instead of dividing by it.
        /// </summary>
        public long Used { get { return Math.Max(0, Total - Free); } }
        public double UsedFraction { get { return Total <= 0 ? 0 : (double)Used / Total; } }
        /// <summary>
        /// "C:\" becomes "C:".
        /// </summary>
        public string Letter { get { return Root.TrimEnd('\\'); } }
    }

    internal static class Drives
    {
        public static List<DriveSummary> List()
        {
            List<DriveSummary> result = new List<DriveSummary>();
            // Falls back to C:\ when no root can be taken from the Windows folder path.
            string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            DriveInfo[] all;
            // If the drive list cannot be read, an empty list is returned.
            try { all = DriveInfo.GetDrives(); }
            catch (IOException) { return result; }
            catch (UnauthorizedAccessException) { return result; }

            foreach (DriveInfo d in all)
            {
                try
                {
                    // Network, optical and other drive types are skipped, and an error on one
                    // drive skips only that drive.
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    if (!d.IsReady) continue;
                    DriveSummary s = new DriveSummary
                    {
                        Root = d.RootDirectory.FullName,
                        Label = d.VolumeLabel,
                        Total = d.TotalSize,
                        Free = d.TotalFreeSpace,
                        Format = d.DriveFormat,
                        Type = d.DriveType,
                        IsSystem = string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase),
                    };
                    if (s.Total <= 0) continue;
                    result.Add(s);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // System drive first, then by root without regard to case.
            result.Sort(delegate(DriveSummary a, DriveSummary b)
            {
                if (a.IsSystem != b.IsSystem) return a.IsSystem ? -1 : 1;
                return string.Compare(a.Root, b.Root, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        public static DriveSummary ForPath(string path)
        {
            // Needs a drive-letter path such as "D:\x". Anything else, such as a UNC path, gives
            // null. Each call lists every drive again.
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':') return null;
            foreach (DriveSummary d in List())
            {
                if (string.Equals(d.Root.Substring(0, 2), path.Substring(0, 2), StringComparison.OrdinalIgnoreCase)) return d;
            }
            return null;
        }

        // ---------------------------------------------------------------- what the disks call themselves

        // Drive letter to whatever the disk says about itself
        public static Dictionary<string, DiskSpec> Specs()
        {
            Dictionary<string, DiskSpec> result = new Dictionary<string, DiskSpec>(StringComparer.OrdinalIgnoreCase);
            List<Dictionary<string, object>> partitions = Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition", 10000);
            // With no partitions, no letters can be mapped, so the disk query is skipped.
            if (partitions.Count == 0) return result;
            List<Dictionary<string, object>> disks = Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, BusType, MediaType, Size FROM MSFT_PhysicalDisk", 10000);
            Dictionary<string, DiskSpec> byDisk = new Dictionary<string, DiskSpec>();
            foreach (Dictionary<string, object> d in disks)
            {
                string id = Wmi.Str(d, "DeviceId");
                if (id == null) continue;
                long bus = Wmi.Long(d, "BusType") ?? 0;
                long media = Wmi.Long(d, "MediaType") ?? 0;
                DiskSpec s = new DiskSpec { SizeBytes = Wmi.Long(d, "Size") ?? 0 };
                // Bus 17 is treated as NVMe, 11 and 3 as SATA, and 7 as USB. Media type 3 is shown
                // as HDD and 4 as SSD.
                if (bus == 17) { s.Interface = "nvme"; s.Form = "m2-2280"; s.Media = "NVMe SSD"; }
                else if (bus == 11 || bus == 3) { s.Interface = "sata"; s.Form = "2.5in"; s.Media = media == 3 ? "HDD" : media == 4 ? "SATA SSD" : "SATA drive"; }
                else if (bus == 7) { s.IsUsb = true; s.Media = "USB drive"; }
                else s.Media = media == 3 ? "HDD" : media == 4 ? "SSD" : null;
                byDisk[id] = s;
            }
            foreach (Dictionary<string, object> p in partitions)
            {
                object letterObj;
                if (!p.TryGetValue("DriveLetter", out letterObj) || letterObj == null) continue;
                // DriveLetter may arrive as a char or as a number; a number is cast to its char.
                string letter = letterObj is char ? letterObj.ToString() : letterObj is ushort || letterObj is short || letterObj is int ? ((char)Convert.ToInt32(letterObj)).ToString() : letterObj.ToString();
                if (string.IsNullOrEmpty(letter) || letter[0] == 0 || !char.IsLetter(letter[0])) continue;
                string num = Wmi.Str(p, "DiskNumber");
                DiskSpec s;
                // Partitions are tied to disks by matching DiskNumber text with DeviceId. A later
                // partition with the same letter replaces the earlier one.
                if (num != null && byDisk.TryGetValue(num, out s)) result[letter.Substring(0, 1)] = s;
            }
            return result;
        }

        // Sizes manufacturers actually sell, binary or GB.
        private static readonly int[] marketSizes = { 64, 120, 128, 240, 250, 256, 480, 500, 512, 960, 1000, 1024, 2000, 3000, 4000, 6000, 8000, 10000, 12000, 16000 };
        public static readonly int[] StandardSizes = { 500, 1000, 2000, 4000, 8000 };

        /// <summary>
        /// Picks the closest market size in decimal GB, keeping the earlier entry on a tie.
        /// Example: 512,110,190,592 bytes is 512.11 GB, which gives 512; anything below 64 GB gives
        /// 64.
        /// </summary>
        public static int RoundToStandard(long bytes)
        {
            double gb = bytes / 1e9;
            int best = marketSizes[0];
            foreach (int b in marketSizes) if (Math.Abs(b - gb) < Math.Abs(best - gb)) best = b;
            return best;
        }

        // The first standard size at or above the given size, else the largest one.
        public static int NextSize(double gb)
        {
            // Example: 620 gives 1000, and 9000 gives 8000 because nothing is larger.
            foreach (int b in StandardSizes) if (b >= gb && b >= 500) return b;
            return StandardSizes[StandardSizes.Length - 1];
        }
    }

    internal sealed class DiskSpec
    {
        public string Interface;   // "nvme", "sata", or null
        public string Form;        // "m2-2280" or "2.5in"
        public string Media;
        public long SizeBytes;
        public bool IsUsb;
    }
}
