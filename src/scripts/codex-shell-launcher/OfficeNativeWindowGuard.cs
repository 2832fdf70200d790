/*
 * Shows a tray icon on a Windows Forms message loop for as long as a parent process, looked up by
 * id, keeps running. A 500 ms timer polls the parent and sets the shared parentExited flag once it
 * is gone. A left click while the parent lives writes trayGuid into wakeFile. After the parent has
 * gone, a click relaunches the executable and ends the loop. The ready line is printed before the
 * timer starts and the loop runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class OfficeNativeWindowGuard
{
    internal static void Run(string executable, string desktopData, int parentPid, bool background, string wakeFile, string trayGuid)
    {
        // GetProcessById throws ArgumentException when no process has this id, before any icon is
        // created.
        Process parent = Process.GetProcessById(parentPid);
        bool parentExited = false;
        using (NotifyIcon tray = new NotifyIcon())
        using (Timer watch = new Timer())
        {
            tray.Icon = Icon.ExtractAssociatedIcon(executable);
            tray.Text = Path.GetFileNameWithoutExtension(executable);
            tray.MouseClick += delegate(object sender, MouseEventArgs click)
            {
                if (click.Button != MouseButtons.Left) return;
                // Until the timer sets parentExited, a click only writes the guid to the wake
                // file, in UTF-8 without a byte-order mark.
                if (!parentExited) { File.WriteAllText(wakeFile, trayGuid, new UTF8Encoding(false)); return; }
                // An empty desktopData starts the executable with no arguments.
                using (Process.Start(executable, desktopData.Length > 0 ? CodexShellLauncher.Quote("--user-data-dir=" + desktopData) : "")) { }
                Application.ExitThread();
            };
            watch.Interval = 500;
            watch.Tick += delegate
            {
                if (!parent.HasExited) return;
                parentExited = true;
                watch.Stop();
                // With background true the loop keeps running and the icon stays, so a later left
                // click relaunches the executable.
                if (!background) Application.ExitThread();
            };
            tray.Visible = true;
            Console.WriteLine("{\"phase\":\"ready\"}");
            watch.Start();
            Application.Run();
        }
    }

    /// <summary>
    /// Only the exception's type name goes into the JSON line, never its message.
    /// </summary>
    internal static void ReportFailure(Exception exception)
    {
        Console.WriteLine("{\"phase\":\"failed\",\"error\":\"" + exception.GetType().Name + "\"}");
    }
}
