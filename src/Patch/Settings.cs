using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>A machine-level setting — these live with the install, not with the account.</summary>
public sealed class Settings
{
    public string InstallDir { get; set; }

    /// <summary><c>Connections</c> on disk: how many downloads run at once.
    /// Held inside <see cref="ParallelMin"/>…<see cref="ParallelMax"/>.</summary>
    public const int ParallelMin = 2;
    public const int ParallelMax = 64;
    public const int ParallelDefault = 16;

    private int _parallel = ParallelDefault;
    /// <summary>
    /// Stored as "Connections", and clamped on both read and write, so an out-of-range file value
    /// such as 200 comes back as 64 and 0 as 2.
    /// </summary>
    [JsonPropertyName("Connections")]
    public int Parallel { get => Math.Clamp(_parallel, ParallelMin, ParallelMax); set => _parallel = Math.Clamp(value, ParallelMin, ParallelMax); }

    public long DownloadLimit { get; set; }

    /// <summary>Stay in the launcher once it has started the game, rather than closing.</summary>
    public bool KeepOpenAfterPlay { get; set; }
    /// <summary>The full-screen game toggle; default off.</summary>
    public bool Fullscreen { get; set; }

    /// <summary>Where the window was left; unset means the window's own placement.</summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    /// <summary>
    /// Lives under Installer.Home, next to the install rather than in the user profile.
    /// </summary>
    public static string PathOf => Path.Combine(Installer.Home, "Patcher", "settings.json");

    public static Settings Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, yields defaults rather than
            // an error.
            if (File.Exists(PathOf))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(PathOf)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            // The Patcher folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            // Write failures are swallowed, so a failed Save leaves the previous file and reports
            // nothing.
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
