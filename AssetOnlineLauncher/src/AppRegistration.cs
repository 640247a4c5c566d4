using Microsoft.Win32;
using PcPatch;

namespace AssetOnlineLauncher;

/// <summary>The per-user Apps &amp; Features entry.</summary>
public static class AppRegistration
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AssetOnline";

    public static void Register(string installDir, string version, string gameExe, string title, string launcherExe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("DisplayName", title);
        key.SetValue("DisplayVersion", version);
        key.SetValue("InstallLocation", installDir);
        // SafePath throws for a gameExe that leaves installDir; the values already set above stay
        // written in the key.
        key.SetValue("DisplayIcon", SafePath.Resolve(installDir, gameExe));
        key.SetValue("UninstallString", $"\"{launcherExe}\" --uninstall");
    }

    /// <summary>
    /// Removes the key with all its values; an entry that is already gone is not an error.
    /// </summary>
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
}
