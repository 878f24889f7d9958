namespace RenriDex.Patch;

/// <summary>
/// Compiled in place of src/Patch/PatchKeys.cs in the tests: the same members, with the stand-in
/// update host's public key, so the engine accepts the builds the stand-in signs.
/// </summary>
public static class PatchKeys
{
    public const string PublicKeyHex = Stubs.UpdateHost.PublicKeyHex;
    public const string ManifestUrl = "https://patches.example/tallevelonline/pc/manifest.json";
    public const string StatusUrl = "https://patches.example/tallevel/health";
    public const string WebsiteUrl = "https://patches.example/games/tallevel-online/";
    public const string HeroesUrl = "https://patches.example/tallevelonline/pc/heroes.html";
    public const string GameExeDefault = "TallevelOnline.exe";
    public const string PatcherExe = "RenriDex.exe";

    public static string Version =>
        typeof(PatchKeys).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
