/*
 * Decides and carries out an update of an install folder against a signed release.
 * FetchReleaseAsync reads and verifies the channel's release document and refuses one whose
 * sequence is below a floor the caller supplies. BuildPlan compares each listed file by size and
 * SHA-256 with the disk, then lists files to download and stale or unlisted executables to delete.
 * ApplyAsync downloads each object to a temporary file, rehashes it, moves it into place, deletes
 * the removals, and writes the raw release as the installed marker last. Links found under the
 * folder stop planning and each write or delete.
 */
using System.Security.Cryptography;

namespace PcPatch;

public sealed class PatchSecurityException : Exception
{
    public PatchSecurityException(string message) : base(message) { }
}

public sealed class PatchPlan
{
    /// <summary>
    /// Holds relative keys to fetch, in the order remote.Files enumerates them, while Remove holds
    /// keys sorted ordinally.
    /// </summary>
    public List<string> Download { get; } = new();

    public List<string> Remove { get; } = new();
    public long TotalBytes { get; set; }
    public bool UpToDate => Download.Count == 0 && Remove.Count == 0;
}

public readonly record struct PatchProgress(
    long DoneBytes, long TotalBytes, int FileIndex, int FileCount, string CurrentFile, double BytesPerSec);

public sealed record FetchedRelease(ReleaseManifest Manifest, byte[] Raw);

public sealed class Patcher
{
    /// <summary>
    /// Both names start with ".dalvozo", which UnknownExecutables skips, so the marker and the temp
    /// folder are never reported or removed as unknown.
    /// </summary>
    public const string InstalledReleaseName = ".dalvozo_release.json";
    private const string TempDirName = ".dalvozo_tmp";

    private readonly IPatchSource _src;
    private readonly IReadOnlyList<string> _keys;

    private readonly string _channel;

    /// <summary>베타는 베타 릴리스만 신뢰해야 한다. 라이브 릴리스로는 베타 설치를 바꾸지 못하게 한다.</summary>
    public string Channel => _channel;

    public Patcher(IPatchSource source, IReadOnlyList<string> trustedKeys, string channel)
    {
        if (!RepoLayout.IsChannel(channel)) throw new ArgumentException(nameof(channel));
        _src = source; _keys = trustedKeys; _channel = channel;
    }

    public async Task<FetchedRelease> FetchReleaseAsync(long minSequence, CancellationToken ct)
    {
        // The release document is capped at 8 MiB and verified against the trusted keys, the
        // product and this channel before its sequence is read.
        var raw = await _src.GetSmallAsync(RepoLayout.Release(_channel), 8 * 1024 * 1024, ct);
        var m = ReleaseSigning.Verify(raw, _keys, RepoLayout.Product, _channel);
        // With minSequence 42, a release numbered 41 is refused and 42 is accepted, so the same
        // release may be fetched again.
        if (m.Sequence < minSequence)
            throw new PatchSecurityException(
                $"서버의 릴리스 번호({m.Sequence})가 이전에 받은 번호({minSequence})보다 낮습니다. 위조된 배포일 수 있어 중단합니다.");
        return new FetchedRelease(m, raw);
    }

    public ReleaseManifest? LoadInstalled(string installDir)
    {
        try
        {
            var path = Path.Combine(installDir, InstalledReleaseName);
            // Any failure, including a missing file, unreadable bytes or a failed verification,
            // yields null, and BuildPlan then removes only unknown executables.
            return File.Exists(path) ? ReleaseSigning.Verify(File.ReadAllBytes(path), _keys, RepoLayout.Product, _channel) : null;
        }
        catch { return null; }
    }

    public static bool IsExecutable(string rel) =>
        rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

    public PatchPlan BuildPlan(ReleaseManifest remote, string installDir)
    {
        RequireNoReparsePoints(installDir);
        var plan = new PatchPlan();
        var installed = LoadInstalled(installDir);

        foreach (var (rel, entry) in remote.Files)
        {
            var local = SafePath.Resolve(installDir, rel);
            var fi = new FileInfo(local);
            if (!fi.Exists || fi.Length != entry.Size || ReleaseSigning.Sha256File(local) != entry.Sha256)
                plan.Download.Add(rel);
        }
        // Case-insensitive so that two spellings of one file on Windows collapse into a single
        // removal, and a key the release only renames by letter case is not removed as well.
        var removeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var listed = new HashSet<string>(remote.Files.Keys, StringComparer.OrdinalIgnoreCase);
        // A file is removed only if the installed release listed it, the new release no longer
        // lists it, and it still exists on disk.
        if (installed != null)
            foreach (var rel in installed.Files.Keys)
                if (!listed.Contains(rel) && File.Exists(SafePath.Resolve(installDir, rel)))
                    removeSet.Add(rel);
        foreach (var rel in UnknownExecutables(remote, installDir))
            removeSet.Add(rel);
        // Sorting ordinally keeps the removal order from depending on set iteration.
        plan.Remove.AddRange(removeSet.OrderBy(x => x, StringComparer.Ordinal));
        plan.TotalBytes = plan.Download.Sum(r => remote.Files[r].Size);
        return plan;
    }

    public static IEnumerable<string> UnknownExecutables(ReleaseManifest m, string installDir)
    {
        if (!Directory.Exists(installDir)) yield break;
        var known = new HashSet<string>(m.Files.Keys, StringComparer.OrdinalIgnoreCase);
        // Reparse points are skipped, so linked folders are not searched and linked files are not
        // reported here.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                           AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var f in Directory.EnumerateFiles(installDir, "*", opt))
        {
            var rel = Path.GetRelativePath(installDir, f).Replace(Path.DirectorySeparatorChar, '/');
            if (rel.StartsWith(".dalvozo", StringComparison.OrdinalIgnoreCase)) continue;
            // Yields only .exe or .dll files that are missing from the manifest (compared
            // case-insensitively) and accepted by SafePath.IsValid.
            if (IsExecutable(rel) && !known.Contains(rel) && SafePath.IsValid(rel, out _))
                yield return rel;
        }
    }

    /// <summary>실행 시점 검증.</summary>
    public List<string> VerifyInstall(ReleaseManifest m, string installDir)
    {
        var bad = new List<string>(FindReparsePoints(installDir));
        if (bad.Count > 0) return bad;
        foreach (var (rel, e) in m.Files)
        {
            var p = SafePath.Resolve(installDir, rel);
            if (!File.Exists(p) || new FileInfo(p).Length != e.Size || ReleaseSigning.Sha256File(p) != e.Sha256)
                bad.Add(rel);
        }
        // Unlisted executables count as failures alongside missing or mismatched files.
        bad.AddRange(UnknownExecutables(m, installDir));
        return bad;
    }

    /// <summary>설치와 배포를 받는 설치 폴더 전체의 디렉터리(루트 포함)와 그 안의 파일을 훑어 링크를 찾는다.</summary>
    public static IEnumerable<string> FindReparsePoints(string installDir)
    {
        if (!Directory.Exists(installDir)) yield break;
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                           AttributesToSkip = FileAttributes.ReparsePoint };
        var root = new DirectoryInfo(installDir);
        if (root.Attributes.HasFlag(FileAttributes.ReparsePoint)) { yield return "(설치 폴더 자체가 링크)"; yield break; }
        // Scans the root plus every non-link subdirectory; the inner listing skips nothing, so
        // links directly inside each scanned folder are still reported.
        foreach (var d in new[] { root }.Concat(root.EnumerateDirectories("*", opt)))
        {
            foreach (var e in d.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true,
                          AttributesToSkip = 0 }))
                if (e.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    yield return Path.GetRelativePath(installDir, e.FullName).Replace(Path.DirectorySeparatorChar, '/');
        }
    }

    private static void RequireNoReparsePoints(string installDir)
    {
        var bad = FindReparsePoints(installDir).FirstOrDefault();
        if (bad != null)
            throw new PatchSecurityException($"설치 폴더 안에 링크 폴더/파일이 있어 중단합니다: {bad}\n게임을 제거한 뒤 다시 설치하세요.");
    }

    public async Task<byte[]?> FetchBannerAsync(ReleaseManifest m, CancellationToken ct)
    {
        if (m.Banner == null) return null;
        try
        {
            var b = await _src.GetSmallAsync(RepoLayout.Object(m.Banner.Sha256), 4 * 1024 * 1024, ct);
            // A banner of the wrong size or hash gives null rather than an error; only
            // cancellation is rethrown.
            return b.Length == m.Banner.Size && Convert.ToHexStringLower(SHA256.HashData(b)) == m.Banner.Sha256 ? b : null;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    public async Task ApplyAsync(FetchedRelease release, PatchPlan plan, string installDir,
                                 IProgress<PatchProgress> progress, CancellationToken ct)
    {
        var remote = release.Manifest;
        Directory.CreateDirectory(installDir);
        var root = Path.GetFullPath(installDir);
        // The installed marker is deleted before any file changes, so an interrupted apply leaves
        // no verified release and LoadInstalled returns null.
        TryDelete(Path.Combine(root, InstalledReleaseName));
        var tmpDir = Path.Combine(root, TempDirName);
        Directory.CreateDirectory(tmpDir);

        long done = 0, lastBytes = 0;
        int idx = 0;
        double speed = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        foreach (var rel in plan.Download)
        {
            ct.ThrowIfCancellationRequested();
            idx++;
            var entry = remote.Files[rel];
            var dest = SafePath.Resolve(root, rel);
            EnsureNoReparsePoints(root, dest);
            // The temp name comes from the expected hash, and the finally block removes it whether
            // or not the move succeeded.
            var tmp = Path.Combine(tmpDir, entry.Sha256 + ".part");

            try
            {
                await _src.DownloadAsync(RepoLayout.Object(entry.Sha256), tmp, entry.Size, n =>
                {
                    done += n;
                    // Speed is recomputed at most every 0.3 s from bytes received since the last
                    // sample: 3,000,000 bytes over 0.5 s give 6,000,000 bytes per second.
                    if (sw.Elapsed.TotalSeconds >= 0.3)
                    {
                        speed = (done - lastBytes) / sw.Elapsed.TotalSeconds;
                        lastBytes = done; sw.Restart();
                    }
                    progress.Report(new PatchProgress(done, plan.TotalBytes, idx, plan.Download.Count, rel, speed));
                }, ct);

                // 크기는 PatchIo가 막고, 여기서 완전한 SHA-256을 확인한다.
                if (ReleaseSigning.Sha256File(tmp) != entry.Sha256)
                    throw new PatchSecurityException($"받은 파일의 해시가 목록과 다릅니다: {rel}");

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Checked again after the parent folders are created and the download has
                // finished, just before the move writes through them.
                EnsureNoReparsePoints(root, dest);
                // Either failure is rethrown as an IOException naming the file, so the caller sees
                // one kind of error for a locked target.
                try { File.Move(tmp, dest, overwrite: true); }
                catch (UnauthorizedAccessException) { throw new IOException($"파일을 바꿀 수 없습니다. 게임이 실행 중이면 종료한 뒤 다시 시도하세요: {rel}"); }
                catch (IOException) { throw new IOException($"파일을 바꿀 수 없습니다. 게임이 실행 중이면 종료한 뒤 다시 시도하세요: {rel}"); }
            }
            finally { TryDelete(tmp); }

            progress.Report(new PatchProgress(done, plan.TotalBytes, idx, plan.Download.Count, rel, speed));
        }

        // Removals run only after every download has been moved into place.
        foreach (var rel in plan.Remove)
        {
            var p = SafePath.Resolve(root, rel);
            EnsureNoReparsePoints(root, p);
            if (File.Exists(p)) File.Delete(p);
        }
        try { Directory.Delete(tmpDir, recursive: true); } catch { }

        // Reached only when every download and removal succeeded; the raw signed bytes are stored
        // so LoadInstalled can verify them again.
        await File.WriteAllBytesAsync(Path.Combine(root, InstalledReleaseName), release.Raw, ct);
    }

    private static void EnsureNoReparsePoints(string root, string fullPath)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // 파일 자체만이 아니라 중간 폴더까지 본다. 삭제 시 .NET이 경로의 링크를 따를 수 있다.
        for (var dir = Path.GetDirectoryName(fullPath); dir != null && dir.Length > rootFull.Length; dir = Path.GetDirectoryName(dir))
        {
            // Walks parents up to but not including the root: for root C:\G and path
            // C:\G\a\b\f.dat it checks C:\G\a\b, then C:\G\a, and stops at C:\G.
            var d = new DirectoryInfo(dir);
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new PatchSecurityException($"설치 폴더 안에 링크 폴더가 있어 중단합니다: {dir}");
        }
        var fi = new FileInfo(fullPath);
        if (fi.Exists && fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new PatchSecurityException($"링크 파일이 있어 중단합니다: {fullPath}");
    }

    /// <summary>
    /// Any error while deleting is swallowed.
    /// </summary>
    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

}
