using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;
using RenriDex.Patch;

namespace RenriDex;

/// <summary>The launcher's own install: its home folder, the Apps &amp; features entry, and its removal.</summary>
public static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TallevelOnline";

    /// <summary>%LOCALAPPDATA%\Tallevel Online: the launcher, the game and the Patcher folder.</summary>
    public static string Home =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallevel Online");

    static string HomeExe => Path.Combine(Home, PatchKeys.PatcherExe);

    /// <summary>
    /// Copies this launcher into Home and starts that copy with the same args. False when this
    /// process already runs from Home, or when no copy could be started.
    /// </summary>
    public static bool InstallAndRelaunch(string[] args, Action<string> note)
    {
        var own = Environment.ProcessPath;
        if (string.Equals(own, HomeExe, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            Directory.CreateDirectory(Home);
            File.Copy(own!, HomeExe, overwrite: true);
            note("installed " + own + " as " + HomeExe);
        }
        catch (Exception ex) when (File.Exists(HomeExe))
        {
            note($"could not copy the launcher to {HomeExe} ({ex.Message}) - starting the copy already there");
        }
        catch (Exception ex)
        {
            note($"could not install the launcher to {HomeExe}: {ex.Message}");
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo(HomeExe) { WorkingDirectory = Home, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
            note("relaunched from " + HomeExe);
            return true;
        }
        catch (Exception ex)
        {
            note($"could not start {HomeExe}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Writes the Apps &amp; features entry, so the install can be removed from Windows.</summary>
    [SupportedOSPlatform("windows")]
    public static void Maintain(Action<string> note)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "Tallevel Online");
            key.SetValue("DisplayVersion", PatchKeys.Version);
            key.SetValue("InstallLocation", Home);
            key.SetValue("DisplayIcon", HomeExe);
            key.SetValue("UninstallString", $"\"{HomeExe}\" --uninstall");
        }
        catch (Exception ex) { note("could not register the uninstall entry: " + ex.Message); }
    }

    /// <summary>
    /// Removes everything in Home but the running launcher and, unless <paramref name="profile"/>,
    /// the Patcher folder; then the Apps &amp; features entry. 0 when everything went, else 1.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int Uninstall(bool profile, Action<string> note)
    {
        bool failed = false;
        var own = Environment.ProcessPath;
        bool ownInHome = string.Equals(own, HomeExe, StringComparison.OrdinalIgnoreCase);
        if (Directory.Exists(Home))
            foreach (var entry in Directory.EnumerateFileSystemEntries(Home).ToList())
            {
                if (ownInHome && string.Equals(entry, own, StringComparison.OrdinalIgnoreCase)) continue;
                if (!profile && Path.GetFileName(entry).Equals("Patcher", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                    else File.Delete(entry);
                }
                catch (Exception ex) { failed = true; note($"uninstall: could not delete {entry}: {ex.Message}"); }
            }

        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); }
        catch (Exception ex) { failed = true; note("uninstall: could not remove the uninstall entry: " + ex.Message); }

        if (ownInHome)
        {
            // A running exe cannot delete itself: a hidden cmd waits two seconds, by when this
            // process has ended, then deletes it, and Home too once it is empty.
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping -n 3 localhost >nul & del /f /q \"{own}\" & rmdir \"{Home}\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Exception ex) { failed = true; note("uninstall: could not schedule the launcher's removal: " + ex.Message); }
        }
        return failed ? 1 : 0;
    }
}
