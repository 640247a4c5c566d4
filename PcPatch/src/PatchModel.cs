/*
 * Defines the JSON shapes for a signed release. An envelope holds a key id, payload and signature.
 * A manifest gives product, channel, version, sequence and a map of relative paths to size and
 * SHA-256, plus optional launcher and banner entries. PatchJson.Options keeps property matching
 * case-sensitive, so only the exact names in JsonPropertyName bind.
 */
using System.Text.Json.Serialization;

namespace PcPatch;

public sealed class FileEntry
{
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public sealed class LauncherEntry
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public sealed class ReleaseManifest
{
    public const int CurrentSchema = 2;

    /// <summary>
    /// When "schema" is absent from the JSON, the initializer leaves it at CurrentSchema (2).
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; set; } = CurrentSchema;
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>
    /// Patcher.FetchReleaseAsync refuses a release whose sequence is below the caller's floor.
    /// </summary>
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("issuedUtc")] public DateTimeOffset IssuedUtc { get; set; }
    [JsonPropertyName("gameExe")] public string GameExe { get; set; } = "";
    /// <summary>
    /// Keys are compared ordinally here, while Patcher matches them case-insensitively when
    /// choosing files to remove.
    /// </summary>
    [JsonPropertyName("files")] public Dictionary<string, FileEntry> Files { get; set; }
        = new(StringComparer.Ordinal);

    [JsonPropertyName("launcher")] public LauncherEntry? Launcher { get; set; }
    [JsonPropertyName("banner")] public FileEntry? Banner { get; set; }
}

public sealed class SignedEnvelope
{
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = "";
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

public static class PatchJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
    };
}
