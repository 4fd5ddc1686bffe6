/*
 * Entry point: sets the app's identity and hands the arguments and a main-window factory to
 * KitProgram.
 */
using System;
using LanmeLio.Kit;

namespace LanmeLio.Space
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Disk Space Analyzer", "space", "1.0");
            return KitProgram.Run(args, a => new MainWindow(a));
        }
    }
}
