using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>The catalogue the CDN publishes: what the current build is and which files make it up.</summary>
public sealed class Manifest
{
    /// <summary>
    /// Shared by Parse and ToJson, so a manifest written back out reads the same way; nulls are
    /// left out rather than written as null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("schema")]   public int          Schema    { get; set; } = 1;
    [JsonPropertyName("build")]    public string       Build     { get; set; } = "";
    [JsonPropertyName("exe")]      public string       Exe       { get; set; } = PatchKeys.GameExeDefault;
    /// <summary>Appended to the executable's own command line, in order.</summary>
    [JsonPropertyName("launch_args")] public List<string> LaunchArgs { get; set; } = [];
    [JsonPropertyName("files")]    public List<FileEntry> Files     { get; set; } = [];

    /// <summary>UTC <c>YYYY-MM-DD</c> on which this build was put up.</summary>
    [JsonPropertyName("published")] public string? Published { get; set; }

    /// <summary>Oldest build allowed to connect.</summary>
    [JsonPropertyName("min_build")] public string? MinBuild { get; set; }

    /// <summary>One line on the latest change.</summary>
    [JsonPropertyName("tagline")] public string? Tagline { get; set; }

    /// <summary>A newer launcher, if one is out.</summary>
    [JsonPropertyName("patcher")] public PatcherEntry? Patcher { get; set; }

    /// <summary>Parses and validates. Throws on anything the patcher must not act on.</summary>
    public static Manifest Parse(byte[] json)
    {
        var m = JsonSerializer.Deserialize<Manifest>(json, Json)
                ?? throw new InvalidDataException("the manifest is empty");
        // Only schema 1 is understood; a missing "schema" keeps the default of 1 and passes.
        if (m.Schema != 1) throw new InvalidDataException("manifest schema " + m.Schema + " is not 1");
        // An empty or absent build id is refused, since nothing else identifies the build.
        if (string.IsNullOrEmpty(m.Build)) throw new InvalidDataException("the manifest names no build");

        // Every file path must stay relative to the install: no "..", no leading slash or
        // backslash, and no colon, which also rules out drive letters such as "C:".
        foreach (var f in m.Files)
            if (string.IsNullOrEmpty(f.Path) || f.Path.Contains("..") || f.Path.StartsWith('/') || f.Path.StartsWith('\\') || f.Path.Contains(':'))
                throw new InvalidDataException("the manifest names a path outside the install: '" + f.Path + "'");

        return m;
    }

    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>
    /// Sum of the declared sizes; an empty file list gives 0.
    /// </summary>
    public long TotalBytes => Files.Sum(f => f.Size);

    /// <summary>The revision half of a build id — <c>…-231</c> → <c>231</c>.</summary>
    public static string Short(string build)
    {
        // "?" stands in for a missing build id so callers always have something to show.
        if (string.IsNullOrEmpty(build)) return "?";
        var i = build.LastIndexOf('-');
        // Only the text after the last dash is kept; "2024-07-231" gives "231". With no dash, or a
        // trailing dash as in "abc-", the whole id comes back unchanged.
        return i >= 0 && i < build.Length - 1 ? build[(i + 1)..] : build;
    }
}
