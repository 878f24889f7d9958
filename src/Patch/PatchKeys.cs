namespace RenriDex.Patch;

/// <summary>The one thing baked in: the public half of the key that signs every build.</summary>
public static class PatchKeys
{
    /// <summary>
    /// Hex form of the public key every build signature is checked against; changing it stops the
    /// launcher accepting the existing builds.
    /// </summary>
    public const string PublicKeyHex =
        "ec0e4aa8ff63e5bf431b55ab2a51eaf8bd0e534793c5650793bd09cc0467143a";

    /// <summary>Where the catalogue lives. Everything else is reached from the files inside it.</summary>
    public const string ManifestUrl = "https://patches.example/tallevelonline/pc/manifest.json";

    /// <summary>The status file the realm is polled at.</summary>
    public const string StatusUrl = "https://patches.example/tallevel/health";

    /// <summary>The game's website.</summary>
    public const string WebsiteUrl = "https://patches.example/games/tallevel-online/";

    public const string HeroesUrl = "https://patches.example/tallevelonline/pc/heroes.html";

    /// <summary>
    /// Matches the default of Manifest.Exe, used when the catalogue names no executable.
    /// </summary>
    public const string GameExeDefault = "TallevelOnline.exe";

    /// <summary>The launcher's own filename.</summary>
    public const string PatcherExe = "RenriDex.exe";

    /// <summary>The launcher's own version, from the assembly version.</summary>
    public static string Version =>
        typeof(PatchKeys).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
