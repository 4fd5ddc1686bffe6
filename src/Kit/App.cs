using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    // Who this app is, and where its pages live on the suite's site.
    internal static class AppInfo
    {
        private const string Site = "https://lanmelio.com";

        public static string Name { get; private set; }
        public static string Slug { get; private set; }
        public static string Version { get; private set; }

        public static void Init(string name, string slug, string version)
        {
            Name = name; Slug = slug; Version = version;
        }

        // Every link carries the app it came from, so the site can tell the apps apart.
        public static string SiteUrl(string path)
        {
            return Site + (path ?? "/") + "?from=" + Uri.EscapeDataString(Slug ?? "");
        }
    }

    internal static class Links
    {
        // Opens the page in the default browser. Where that fails, the user still gets the
        // address to copy.
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                if (!(ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is System.IO.FileNotFoundException)) throw;
                MessageBox.Show(owner, "The browser could not be opened. The page is at:\r\n\r\n" + url,
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    internal static class Native
    {
        // SystemInformation gives the bar at the system DPI; the page may be drawn at another.
        public static int ScrollBarWidth(int dpi)
        {
            float system;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) system = g.DpiX;
            if (dpi <= 0 || system <= 0) return SystemInformation.VerticalScrollBarWidth;
            return (int)Math.Round(SystemInformation.VerticalScrollBarWidth * dpi / system);
        }
    }

    internal static class KitProgram
    {
        private static int exitCode;

        public static int Run(string[] args, Func<string[], Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // One place for every error nobody caught: the user is told, and the exit code says so.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
            using (Form main = create(args ?? new string[0])) Application.Run(main);
            return exitCode;
        }

        private static void Report(Exception ex)
        {
            exitCode = 1;
            MessageBox.Show("Something went wrong and was not finished:\r\n\r\n" + (ex != null ? ex.Message : "unknown error"),
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
