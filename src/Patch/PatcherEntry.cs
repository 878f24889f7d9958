using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>The newest launcher build, as the manifest names it.</summary>
public sealed class PatcherEntry
{
    [JsonPropertyName("sha256")]  public string         Sha256  { get; set; } = "";
    [JsonPropertyName("size")]    public long           Size    { get; set; }
    [JsonPropertyName("version")] public string?        Version { get; set; }
    [JsonPropertyName("chunks")]  public List<ChunkRef> Chunks  { get; set; } = [];
}
