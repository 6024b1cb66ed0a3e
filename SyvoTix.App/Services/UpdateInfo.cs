/*
 * Holds update-manifest fields read by System.Text.Json, mapping snake_case JSON names to
 * properties. String fields missing from the JSON stay empty rather than null.
 */
using System.Text.Json.Serialization;

namespace SyvoTix.App.Services;

public class UpdateInfo
{
    [JsonPropertyName("version")]      public string Version { get; set; } = "";
    [JsonPropertyName("build_date")]   public string BuildDate { get; set; } = "";
    [JsonPropertyName("force_update")] public bool ForceUpdate { get; set; }
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("changelog")]    public string Changelog { get; set; } = "";
}
