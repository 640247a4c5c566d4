using System.Diagnostics;
using PcPatch;

namespace AssetOnlineLauncher;

/// <summary>The launcher's own install: its folder, its shortcuts and its removal.</summary>
public static class Installer
{
    /// <summary>Names a folder for a test run: the suggested install folder goes under it, and
    /// FinalizeInstall makes no shortcuts or registration.</summary>
    public const string SandboxVariable = "ASSETONLINE_SANDBOX";

    public static string? SandboxDir => Environment.GetEnvironmentVariable(SandboxVariable) is { Length: > 0 } d ? d : null;

    public static string AppDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AssetOnlineLauncher");

    /// <summary>Copies the running launcher (exe, config and DLLs) into AppDir unless it runs from
    /// there, and returns the installed exe.</summary>
    public static string EnsureInstalled()
    {
        var exe = Application.ExecutablePath;
        var from = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        if (string.Equals(from, Path.GetFullPath(AppDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return exe;
        Directory.CreateDirectory(AppDir);
        foreach (var f in Directory.GetFiles(from, "*.dll").Append(exe).Append(exe + ".config"))
            if (File.Exists(f)) File.Copy(f, Path.Combine(AppDir, Path.GetFileName(f)), overwrite: true);
        return Path.Combine(AppDir, Path.GetFileName(exe));
    }

    /// <summary>Plain-text .url shortcuts that start the launcher with the game's icon; there is
    /// no COM for .lnk files under Mono. A folder the system doesn't name is skipped.</summary>
    public static void CreateShortcuts(string launcherExe, string installDir, string gameExe, string title, bool desktop)
    {
        var text = $"[InternetShortcut]\r\nURL={new Uri(launcherExe).AbsoluteUri}\r\n" +
                   $"IconFile={SafePath.Resolve(installDir, gameExe)}\r\nIconIndex=0\r\n";
        foreach (var dir in ShortcutDirs(desktop))
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, title + ".url"), text);
        }
    }

    public static void RemoveShortcuts(string title)
    {
        foreach (var dir in ShortcutDirs(desktop: true))
            if (File.Exists(Path.Combine(dir, title + ".url"))) File.Delete(Path.Combine(dir, title + ".url"));
    }

    private static IEnumerable<string> ShortcutDirs(bool desktop) =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            desktop ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : "",
        }.Where(d => d != "");

    /// <summary>Removes AppDir, the launcher included, once this process has exited.</summary>
    public static void ScheduleSelfDelete()
    {
        var psi = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo("cmd", $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{AppDir}\"")
            : new ProcessStartInfo("/bin/sh",
                $"-c \"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 1; done; rm -rf '{AppDir}'\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        Process.Start(psi);
    }
}
