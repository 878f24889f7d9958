using RenriDex.Patch;

namespace RenriDex;

/// <summary>The command line, read once at start.</summary>
public sealed class Options
{
    /// <summary>Headless run: the engine with no window.</summary>
    public bool Cli { get; private set; }
    public bool Repair { get; private set; }
    /// <summary>The game folder; unset means the settings' folder, else Installer.Home.</summary>
    public string? InstallDir { get; private set; }
    public string? ManifestUrl { get; private set; }
    public string? StatusUrl { get; private set; }
    /// <summary>Run from where it is, without copying the launcher home.</summary>
    public bool NoInstall { get; private set; }
    /// <summary>A fixture run: no install, no mutex, no self-update.</summary>
    public bool Fixture { get; private set; }
    /// <summary>Show this state in the window, with no run and no poll.</summary>
    public State? ScreenshotState { get; private set; }
    public bool Uninstall { get; private set; }
    /// <summary>Uninstall the Patcher folder too: settings and logs.</summary>
    public bool UninstallProfile { get; private set; }
    /// <summary>Kill the process when the fetch passes this percentage; -1 is off.</summary>
    public int KillAtPercent { get; private set; } = -1;
    /// <summary>The arguments as given, for a relaunch.</summary>
    public string[] Args { get; private set; } = [];

    /// <summary>An unknown flag, or a missing or bad value, throws.</summary>
    public static Options Parse(string[] args)
    {
        var o = new Options { Args = args };
        for (int i = 0; i < args.Length; i++)
        {
            var flag = args[i];
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(flag + " needs a value");
            switch (flag)
            {
                case "--cli": o.Cli = true; break;
                case "--repair": o.Repair = true; break;
                case "--install-dir": o.InstallDir = Value(); break;
                case "--manifest": o.ManifestUrl = Value(); break;
                case "--status": o.StatusUrl = Value(); break;
                case "--no-install": o.NoInstall = true; break;
                case "--fixture": o.Fixture = true; break;
                case "--uninstall": o.Uninstall = true; break;
                case "--uninstall-profile": o.Uninstall = o.UninstallProfile = true; break;
                case "--screenshot":
                    var name = Value();
                    o.ScreenshotState = Enum.GetValues<State>().Cast<State?>()
                        .FirstOrDefault(s => s.ToString()!.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"--screenshot: '{name}' is not a state");
                    break;
                case "--kill-at":
                    o.KillAtPercent = int.TryParse(Value(), out var k) && k is >= 0 and <= 100
                        ? k : throw new ArgumentException("--kill-at takes a whole number from 0 to 100");
                    break;
                default: throw new ArgumentException("unknown option " + flag);
            }
        }
        return o;
    }
}
