/*
 * Holds one changelog entry as read from JSON by the lowercase names given, where build and tag
 * are declared nullable.
 */
using System.Text.Json.Serialization;

namespace RenriDex.Patch;

/// <summary>One entry of the changelog.</summary>
public sealed class NewsItem
{
    [JsonPropertyName("date")]  public string  Date  { get; set; }
    /// <summary>
    /// An entry may leave the build out.
    /// </summary>
    [JsonPropertyName("build")] public string? Build { get; set; }
    [JsonPropertyName("title")] public string  Title { get; set; }
    [JsonPropertyName("body")]  public string  Body  { get; set; }
    [JsonPropertyName("tag")]   public string? Tag   { get; set; }
}
