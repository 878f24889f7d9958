using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>A piece of a file, named by the SHA-256 of its bytes.</summary>
public sealed class ChunkRef
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>Where the chunk starts in the file.</summary>
    [JsonPropertyName("off")]    public long   Off    { get; set; }
    [JsonPropertyName("len")]    public long   Len    { get; set; }
}
