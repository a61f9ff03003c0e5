/*
 * Entry point: registers the application's name and settings with the kit, turns off drive error
 * dialogs, then hands the arguments and the main window factory to the kit's runner.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DiskHealth
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Disk Health", "disk", "1.0");
            DiskIo.SuppressDriveErrorDialogs();
            return KitProgram.Run(args, a => new MainWindow(a));
        }
    }
}
