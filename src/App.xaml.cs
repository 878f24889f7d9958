/*
 * Starts the patcher and chooses a path from the parsed command line: an uninstall prompt, a
 * headless CLI run on a background task, or the normal window. A normal launch may first install
 * and relaunch, in which case this process exits. A named mutex tied to the install folder allows
 * one window per folder and brings an existing one to the front. Progress notes and unhandled
 * exceptions are appended to log files beside the settings file, and any write failure is
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenriDex.Patch;

namespace RenriDex;

public partial class App : Application
{
    /// <summary>
    /// Holds defaults until parsing succeeds; a parse failure is logged and the app exits with code
    /// 2.
    /// </summary>
    public static Options Options { get; private set; } = new();
    private static Mutex? _one;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUnhandled;
        // Exceptions from non-UI threads are only logged here and are not marked handled.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Crash(a.ExceptionObject as Exception);

        try { Options = Options.Parse(e.Args); }
        catch (Exception ex) { Crash(ex); Shutdown(2); return; }

        if (Options.Uninstall)
        {
            var sure = MessageBox.Show(
                "Remove Tallevel Online from this PC?\n\nYour heroes stay on the server. The PC game's hero key is kept too, so installing again opens the same heroes.",
                "Tallevel Online", MessageBoxButton.OKCancel, MessageBoxImage.Question);

            // Cancel skips the uninstaller and exits with code 1; the success box appears only
            // when the uninstaller returns 0.
            int code = sure == MessageBoxResult.OK
                ? Installer.Uninstall(Options.UninstallProfile, Note)
                : 1;

            if (code == 0 && sure == MessageBoxResult.OK)
                MessageBox.Show("Tallevel Online was removed.", "Tallevel Online");

            Shutdown(code);
            return;
        }

        if (Options.Cli)
        {
            // Shutdown has to be marshalled back to the UI thread through Dispatcher.Invoke, and
            // an exception gives exit code 3. No window is shown, so the app stays alive until
            // that call.
            _ = Task.Run(async () =>
            {
                int code;
                try { code = await Cli.RunAsync(Options); }
                catch (Exception ex) { Crash(ex); code = 3; }
                Dispatcher.Invoke(() => Shutdown(code));
            });
            return;
        }

        // Installing is skipped when any of these options asks for a screenshot, a fixture, no
        // install or an explicit install folder.
        if (!Options.NoInstall && Options.ScreenshotState == null && !Options.Fixture
            && Options.InstallDir == null)
        {
            if (Installer.InstallAndRelaunch(e.Args, Note)) { Shutdown(0); return; }
            Installer.Maintain(Note);
        }

        if (Options.ScreenshotState == null && !Options.Fixture)
        {
            // Only one window per install folder. The name holds a hash of the folder,
            // lower-cased first.
            var key = System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(Installer.Home.ToLowerInvariant()))) [..16];
            // The mutex name is "RenriDex-" plus the first 16 hex digits of the hash, so the
            // same folder in any letter case maps to one name and one window.
            _one = new Mutex(false, "RenriDex-" + key);

            bool first;
            // Waits up to six seconds so a closing instance can release the mutex. An abandoned
            // mutex counts as acquired, and the static field keeps it referenced for the life of
            // the process.
            try { first = _one.WaitOne(TimeSpan.FromSeconds(6)); }
            catch (AbandonedMutexException) { first = true; }

            if (!first)
            {
                Note("another patcher window is open for " + Installer.Home + " - bringing it to the front");
                FrontOther();
                Shutdown(0);
                return;
            }
        }

        var window = new MainWindow(Options);
        MainWindow = window;
        window.Closed += (_, _) => Shutdown(0);
        window.Show();
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);

    private static void FrontOther()
    {
        int me = Environment.ProcessId;
        // Skips this process and any process without a main window, then fronts only the first
        // match.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(PatchKeys.PatcherExe)))
            using (p)
            {
                if (p.Id == me || p.MainWindowHandle == 0) continue;
                ShowWindow(p.MainWindowHandle, 9);      // restore from minimised
                SetForegroundWindow(p.MainWindowHandle);
                break;
            }
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Crash(e.Exception);
        // Marking the exception handled keeps the app running after it has been logged.
        e.Handled = true;
    }

    private static void Note(string line)
    {
        try
        {
            // The log goes in the settings file's folder, which is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOf)!);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Settings.PathOf)!, "patcher.log"),
                $"{DateTime.UtcNow:u}  {line}{Environment.NewLine}");
        }
        catch { }
    }

    private static void Crash(Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOf)!);
            // A blank line separates entries; a null exception writes only the timestamp.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Settings.PathOf)!, "crash.log"),
                $"{DateTime.UtcNow:u}  {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
