using System.Diagnostics;
using PcPatch;

namespace AssetOnlineLauncher;

/// <summary>Replaces the running launcher with the one the signed release names.</summary>
public static class SelfUpdater
{
    private static string OldExe => Application.ExecutablePath + ".old";

    /// <summary>Deletes the exe that the last self-update set aside.</summary>
    public static void CleanupOld()
    {
        try { if (File.Exists(OldExe)) File.Delete(OldExe); } catch { }
    }

    /// <summary>Returns true once a new launcher is in place and started with the same arguments.</summary>
    public static async Task<bool> TryUpdateAsync(LauncherEntry? entry, IPatchSource source, string[] args, CancellationToken ct)
    {
        if (entry is null || entry.Version == typeof(SelfUpdater).Assembly.GetName().Version!.ToString(3)) return false;
        var exe = Application.ExecutablePath;
        var tmp = exe + ".new";
        try
        {
            // The size is enforced by the download (PatchIo.CopyLimitedAsync); the hash is checked here.
            await source.DownloadAsync(RepoLayout.Object(entry.Sha256), tmp, entry.Size, null, ct);
            if (ReleaseSigning.Sha256File(tmp) != entry.Sha256)
                throw new PatchSecurityException("받은 런처 파일이 서명된 목록과 다릅니다.");
            if (File.Exists(OldExe)) File.Delete(OldExe);
            File.Move(exe, OldExe);
            File.Move(tmp, exe);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
        return true;
    }
}
