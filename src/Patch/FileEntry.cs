using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>One file of a build and the chunks it is made of.</summary>
public sealed class FileEntry
{
    /// <summary>Relative to the install, with '/' between folders.</summary>
    [JsonPropertyName("path")]   public string         Path   { get; set; } = "";
    [JsonPropertyName("size")]   public long           Size   { get; set; }
    [JsonPropertyName("sha256")] public string         Sha256 { get; set; } = "";
    [JsonPropertyName("chunks")] public List<ChunkRef> Chunks { get; set; } = [];

    /// <summary>The stat the file had when it was recorded; only the local manifest holds it.</summary>
    [JsonPropertyName("mtime")]  public long?          Mtime  { get; set; }

    /// <summary>This entry as the local manifest records it, with the file's stat.</summary>
    public FileEntry CloneForLocal(long mtime) =>
        new() { Path = Path, Size = Size, Sha256 = Sha256, Chunks = Chunks, Mtime = mtime };
}
