using System.Text.Json;
using System.Text.Json.Serialization;

namespace AssetOnlineLauncher;

/// <summary>What the launcher keeps between runs: the install folder, the desktop shortcut choice
/// and, per channel, the highest release sequence seen, which FetchReleaseAsync refuses to go
/// below.</summary>
public sealed class LauncherState
{
    private static string FilePath => Path.Combine(Installer.AppDir, "state.json");

    [JsonPropertyName("installDir")] public string? InstallDir { get; set; }
    [JsonPropertyName("desktopShortcut")] public bool DesktopShortcut { get; set; } = true;
    [JsonPropertyName("sequences")] public Dictionary<string, long> Sequences { get; set; } = new();

    /// <summary>A missing or unreadable file gives an empty state.</summary>
    public static LauncherState Load()
    {
        try { return JsonSerializer.Deserialize<LauncherState>(File.ReadAllBytes(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Installer.AppDir);
        File.WriteAllBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(this));
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    public long MaxSequence(string channel) => Sequences.TryGetValue(channel, out var s) ? s : 0;

    public void RecordSequence(string channel, long sequence)
    {
        if (sequence > MaxSequence(channel)) Sequences[channel] = sequence;
    }
}
