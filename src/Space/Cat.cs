using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Space
{
    // File-type categories, by extension. Unknown extensions and extensionless names
    // land in "Other" rather than being guessed.
    internal static class Cat
    {
        /// <summary>
        /// Category codes double as indexes into Names, Short, Colors and Glyphs. All four arrays
        /// keep this order, and Count must match their length.
        /// </summary>
        public const byte Video = 0, Photos = 1, Music = 2, Documents = 3, Archives = 4,
                          Apps = 5, Games = 6, System = 7, Other = 8;
        public const int Count = 9;

        public static readonly string[] Names  = {"Video","Photos","Music","Documents","Archives","Apps & installers","Games","System","Other"};
        public static readonly string[] Short  = {"Video","Photos","Music","Docs","Archives","Apps","Games","System","Other"};
        public static readonly Color[]  Colors = {
            Color.FromArgb( 91,  91, 246),  // Video        indigo
            Color.FromArgb( 16, 168, 102),  // Photos       green
            Color.FromArgb(219,  79, 149),  // Music        pink
            Color.FromArgb( 14, 155, 219),  // Documents    sky
            Color.FromArgb(217, 119,   6),  // Archives     amber
            Color.FromArgb(229,  72,  77),  // Apps         red
            Color.FromArgb(155,  77, 234),  // Games        violet
            Color.FromArgb( 95, 107, 128),  // System       slate
            Color.FromArgb(154, 165, 184)   // Other        fine gray
        };

        // Segoe MDL2 Assets glyphs, one per category.
        public static readonly string[] Glyphs = { "\uE714", "\uEB9F", "\uE8D6", "\uE8A5", "\uE7B8", "\uE74C", "\uE7FC", "\uE770", "\uE7C3" };
        public const string FolderGlyph = "\uF12B";
        /// <summary>
        /// Folder contexts are a code set separate from the categories.
        /// </summary>
        public const byte CtxNone = 0, CtxSystem = 1, CtxApps = 2, CtxGames = 3;

        private static readonly Dictionary<string, byte> map = Build();

        private static Dictionary<string, byte> Build()
        {
            // Case-insensitive, so "JPG" matches "jpg".
            Dictionary<string, byte> d = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            Add(d, Video,     "mp4 m4v mkv avi mov wmv flv webm mpg mpeg m2ts mts ts 3gp vob ogv rm rmvb divx f4v braw r3d insv lrv mxf");
            Add(d, Photos,    "jpg jpeg jfif png gif bmp tif tiff heic heif webp avif raw cr2 cr3 nef arw dng orf rw2 raf psd psb svg ico xcf kra afphoto");
            Add(d, Music,     "mp3 m4a aac flac wav wma ogg opus aiff aif alac mid midi ape m4b amr dsf");
            Add(d, Documents, "pdf doc docx docm xls xlsx xlsm ppt pptx odt ods odp rtf txt md csv epub mobi azw3 pages numbers key one pst ost xps tex djvu");
            Add(d, Archives,  "zip rar 7z tar gz tgz bz2 xz zst lz cab iso img dmg vhd vhdx vmdk qcow2 wim esd bak");
            Add(d, Apps,      "exe msi msix msixbundle appx appxbundle msp msu dll jar apk pkg deb rpm ocx com");
            Add(d, Games,     "pak vpk bsa ba2 forge upk uasset ubulk utoc ucas unity3d assets resource ress rpf big gcf esm esp wad xnb pck bik bnk");
            Add(d, System,    "sys drv mui cat efi etl evtx dmp mum manifest hve regtrans-ms blf edb");
            return d;
        }

        private static void Add(Dictionary<string, byte> d, byte cat, string list)
        {
            // Lists are split on single spaces. An extension listed twice takes the category of
            // the later Add.
            foreach (string e in list.Split(' ')) d[e] = cat;
        }

        // File category, folder context first; the fragment ends at the last '.', so "a.b.c" means "c".
        public static byte Of(string fileName, byte ctx)
        {
            // System and game contexts override the extension entirely.
            if (ctx == CtxSystem) return System;
            if (ctx == CtxGames) return Games;
            byte c = Other;
            int dot = fileName.LastIndexOf('.');
            // An extension counts only when a dot exists, is not the last character and the
            // fragment is at most 11 characters: for "movie.mp4", 9 − 5 = 4. fileName must be
            // non-null.
            if (dot >= 0 && dot < fileName.Length - 1 && fileName.Length - dot <= 12
                && !map.TryGetValue(fileName.Substring(dot + 1), out c)) c = Other;
            // Inside app folders only video, music and documents keep their type. Everything else,
            // including unknown names, counts as Apps.
            if (ctx == CtxApps && c != Video && c != Music && c != Documents) return Apps;
            return c;
        }

        static readonly HashSet<string> gameDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "steamapps", "SteamLibrary", "Epic Games", "XboxGames", "GOG Games", "GOG Galaxy",
            "Riot Games", "Origin Games", "EA Games", "Ubisoft Game Launcher", "Battle.net",
            "Games", "My Games"
        };
        static readonly HashSet<string> rootSystemDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Windows", "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent",
            "Windows.old", "Boot", "PerfLogs", "$SysReset", "$Windows.~BT", "$Windows.~WS",
            "Config.Msi", "$GetCurrent"
        };
        static readonly HashSet<string> rootAppDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Program Files", "Program Files (x86)", "ProgramData"
        };

        // Directory context for one child folder, from its name and its parent's context.
        // A non-empty parent context is inherited by everything under it, except game folders.
        public static byte ChildContext(byte parentCtx, bool parentIsDriveRoot, string name)
        {
            // Game folder names win over an inherited context, so steamapps under Program Files
            // counts as Games.
            if (gameDirs.Contains(name)) return CtxGames;
            if (parentCtx != CtxNone) return parentCtx;
            // System and app names count only directly under a drive root, so a "Windows" folder
            // deeper down is plain.
            if (parentIsDriveRoot)
            {
                if (rootSystemDirs.Contains(name)) return CtxSystem;
                if (rootAppDirs.Contains(name)) return CtxApps;
            }
            if (StringComparer.OrdinalIgnoreCase.Equals(name, "WindowsApps")) return CtxApps;
            return CtxNone;
        }

        // Context of a selection root, derived purely from its path by walking every segment below the drive root.
        public static byte RootContext(string path)
        {
            // "C:" and "C:\" carry no context.
            if (string.IsNullOrEmpty(path) || path.Length <= 3) return CtxNone;
            // Trimming the trailing backslash avoids an empty last segment.
            string p = path.TrimEnd('\\');
            string[] parts = p.Split('\\');
            byte c = CtxNone;
            // parts[0] is the drive ("C:") and is skipped. "C:\Program
            // Files\Steam\steamapps\common" gives Apps, Apps, Games, Games.
            for (int i = 1; i < parts.Length; i++) c = ChildContext(c, i == 1, parts[i]);
            return c;
        }

        // Extension fragment (the part after the last '.'), lowercased; empty when the name has no extension.
        public static string Ext(string name)
        {
            int dot = name == null ? -1 : name.LastIndexOf('.');
            // Unlike Of, no length limit applies. A null name gives empty, and so does "a.".
            return dot < 0 ? string.Empty : name.Substring(dot + 1).ToLowerInvariant();
        }
    }
}
