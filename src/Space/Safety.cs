/*
 * Classifies a path as Ok, Warn or Block before anything is sent to the Recycle Bin, with a reason
 * for the user on Warn and Block. Check wraps CheckCore so that a path the framework rejects ends
 * as Block. CheckCore normalises the path, splits it on backslashes and tests the rules in a fixed
 * order, returning at the first match, so every block rule is tried before any warning. Norm, Same
 * and Under give the case-insensitive, backslash-only comparisons the rules use.
 */
using System;
using System.IO;

namespace LanmeLio.Space
{
    // What each file row says about removing this path: clean, worth a second look, or
    // not at all.
    internal enum Risk { Ok, Warn, Block }

    // The rules behind the colour coding:
    //   Ok     everything not listed below.
    //   Warn   files of installed apps, AppData and ProgramData.
    //   Block  drive roots, system items, Windows, user profile and library folders,
    //          the Program Files folders themselves, network paths, drives without a
    //          Recycle Bin and paths too long for it.
    // Warn is a warning, not a refusal: the file can still be ticked.
    internal static class Safety
    {
        /// <summary>
        /// Tested only when the path is exactly one item directly below a drive root.
        /// </summary>
        static readonly string[] blockedRootNames = {
            // relative to a drive, so these block C:\Windows, D:\Windows and any other disk
            "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users",
            "System Volume Information", "$Recycle.Bin", "Recovery", "Boot", "$WinREAgent",
            "Windows.old", "Config.Msi", "$SysReset", "$Windows.~BT", "$Windows.~WS",
            "Documents and Settings", "pagefile.sys", "hiberfil.sys", "swapfile.sys",
            "bootmgr", "BOOTNXT", "DumpStack.log", "DumpStack.log.tmp"
        };
        /// <summary>
        /// Anything at any depth under these first-level folders is blocked, unlike
        /// blockedRootNames, which blocks only the item itself.
        /// </summary>
        static readonly string[] systemTrees = {
            "Windows", "Windows.old", "System Volume Information", "$Recycle.Bin",
            "Recovery", "Boot", "$WinREAgent"
        };
        /// <summary>
        /// Blocked only as the fourth part, as in C:\Users\name\Documents, or as that folder under
        /// USERPROFILE; their contents go on to the later rules.
        /// </summary>
        static readonly string[] libraries = {
            "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "AppData",
            "OneDrive", "Favorites", "Contacts", "Saved Games", "Searches", "Links", "3D Objects"
        };

        // demo=true skips the local machinery (drive type, environment) so the path is
        // classified by the same rules on any machine. Live runs pass demo=false.
        public static Risk Check(string path, bool demo, out string reason)
        {
            // Only these three exception types become Block; any other exception propagates to the
            // caller.
            try { return CheckCore(path, demo, out reason); }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            reason = "This path can't be checked safely. Open the folder in File Explorer and remove it there.";
            return Risk.Block;
        }

        static Risk CheckCore(string path, bool demo, out string reason)
        {
            reason = null;
            string p = Norm(path);
            // An empty path, a root like C:\ or a path without a drive colon stops here; a leading
            // double backslash marks a network path such as \\server\share.
            if (p.Length <= 3 || p[1] != ':')
            {
                if (p.StartsWith("\\\\", StringComparison.Ordinal))
                    reason = "Network folders have no Recycle Bin, so files would be deleted for good. Delete them in File Explorer if you are sure.";
                else reason = "A whole drive can't be moved to the Recycle Bin.";
                return Risk.Block;
            }
            if (!demo)
            {
                // Only the drive letter goes to DriveInfo; any drive type other than Fixed is
                // refused.
                DriveInfo di = new DriveInfo(p.Substring(0, 1));
                if (di.DriveType != DriveType.Fixed)
                {
                    reason = "This drive has no Recycle Bin, so files would be deleted for good. Delete them in File Explorer if you are sure.";
                    return Risk.Block;
                }
                if (p.Length >= 259)
                {
                    reason = "This path is too long for the Recycle Bin. Open the folder in File Explorer and remove it there.";
                    return Risk.Block;
                }
            }
            string[] parts = p.Split('\\');   // ["C:", "Users", "name", ...]

            // Exactly two parts, e.g. C:\pagefile.sys; C:\Users\x has three and goes on to the
            // later rules.
            if (parts.Length == 2)   // an item directly in the root of a drive
                foreach (string n in blockedRootNames)
                    if (Eq(parts[1], n)) { reason = "This is a Windows system item and can't be removed here. Use Disk Cleanup or Storage Sense to free space safely."; return Risk.Block; }

            string windir = demo ? null : Environment.GetEnvironmentVariable("SystemRoot");
            // Matches either the real SystemRoot or anything below it, or any first-level system
            // tree on any drive, e.g. D:\Recovery\x.
            if ((windir != null && (Same(p, windir) || Under(p, windir))) ||
                (parts.Length >= 2 && Array.Exists(systemTrees, s => Eq(parts[1], s))))
            { reason = "Files inside the Windows system folders are managed by Windows. Use Disk Cleanup (clean up system files) or Storage Sense instead."; return Risk.Block; }

            bool users = parts.Length >= 2 && Eq(parts[1], "Users");
            // Three parts or fewer under Users means a profile folder itself, e.g. C:\Users\name.
            if (users && parts.Length <= 3)
            { reason = "User profile folders can't be removed here."; return Risk.Block; }

            string profile = demo ? null : Environment.GetEnvironmentVariable("USERPROFILE");
            foreach (string lib in libraries)
                if ((users && parts.Length == 4 && Eq(parts[3], lib))
                    || (profile != null && Same(p, Path.Combine(profile, lib))))
                { reason = "\"" + lib + "\" is a Windows library folder. Open it and remove what you don't need inside instead."; return Risk.Block; }
            // Five parts with AppData fourth are its direct children such as Local or Roaming;
            // only their contents reach the AppData warning.
            if (users && parts.Length == 5 && Eq(parts[3], "AppData"))
            { reason = "This AppData folder holds the settings of all your apps."; return Risk.Block; }

            string pf = demo ? null : Environment.GetEnvironmentVariable("ProgramFiles");
            string pf86 = demo ? null : Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            // In demo mode only the first-level names count; live runs also match the actual
            // Program Files locations from the environment.
            bool underPf = (parts.Length > 2 && (Eq(parts[1], "Program Files") || Eq(parts[1], "Program Files (x86)")))
                || (pf != null && Under(p, pf)) || (pf86 != null && Under(p, pf86));
            // The folders themselves are tested separately because Under is strictly below and
            // never matches them.
            if ((pf != null && Same(p, pf)) || (pf86 != null && Same(p, pf86)))
            { reason = "This folder belongs to Windows and installed apps."; return Risk.Block; }

            if (underPf)
            { reason = "This belongs to an installed app. Removing it by hand can break the app; uninstalling it in Settings › Apps is safer."; return Risk.Warn; }

            // An AppData part anywhere in the path, or anything inside ProgramData, gets a
            // warning, e.g. C:\Users\name\AppData\Local\app\cache.bin.
            if (p.IndexOf("\\AppData\\", StringComparison.OrdinalIgnoreCase) >= 0
                || (parts.Length > 2 && Eq(parts[1], "ProgramData")))
            { reason = "Apps keep their settings and data here. The app may lose data or need to be set up again."; return Risk.Warn; }

            return Risk.Ok;
        }

        // Brings the path into the form of Win32.ShortForm with backslashes only and trims
        // a trailing slash (kept on a drive root, where it means something).
        static string Norm(string p)
        {
            // Null and empty both become empty, which CheckCore then blocks as too short.
            if (string.IsNullOrEmpty(p)) return string.Empty;
            p = Win32.ShortForm(p).Replace('/', '\\');
            // C:\ keeps its slash because C: alone means the drive's current directory.
            if (p.Length > 3) p = p.TrimEnd('\\');
            return p;
        }

        static bool Eq(string a, string b)
        { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Empty on either side never matches, so an unset environment variable can't match every
        /// path.
        /// </summary>
        static bool Same(string a, string b)
        { return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && Eq(Norm(a), Norm(b)); }
        /// <summary>
        /// True only for paths strictly inside folder: the match must end at a backslash, so
        /// C:\Program Files Extra is not under C:\Program Files, while a folder ending in a
        /// backslash, such as a drive root, needs no further test.
        /// </summary>
        static bool Under(string path, string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            string f = Norm(folder), p = Norm(path);
            return p.Length > f.Length && p.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && (f.EndsWith("\\", StringComparison.Ordinal) || p[f.Length] == '\\');
        }
    }
}
