/*
 * Runs the patch library end to end against a repository folder on disk. Each test instance gets a
 * fresh temporary directory with repo and install subfolders. Publish writes a signed release of
 * generated files into repo, and NewPatcher reads it back through FolderPatchSource, trusting only
 * the public half of DevKey. ApplyAsync calls FetchReleaseAsync, then BuildPlan against the
 * current install, then Patcher.ApplyAsync, in that order. Most tests then tamper with the release
 * file, an object or the install folder and expect a PatchSecurityException; Dispose deletes the
 * whole directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PcPatch;
using Xunit;

/// <summary>The patch library's jobs, through Patcher and FolderPatchSource, on releases the
/// stand-in publisher signs.</summary>
public sealed class PatchTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pcpatch-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Repo => Path.Combine(_dir, "repo");
    private string Install => Path.Combine(_dir, "install");
    private string ReleaseFile => Path.Combine(Repo, RepoLayout.Release("live"));

    /// <summary>
    /// Loading the private XML and exporting with false keeps only the public parameters, which is
    /// the form the Patcher is given as a trusted key.
    /// </summary>
    public static string PublicKeyOf(string privateXml)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateXml);
        return rsa.ToXmlString(false);
    }

    private Patcher NewPatcher(string channel = "live") =>
        new(new FolderPatchSource(Repo), new[] { PublicKeyOf(DevKey.PrivateXml) }, channel);

    /// <summary>
    /// Each file holds its relative path followed by the sequence, so Game.exe at sequence 2 holds
    /// "Game.exe2", and the version becomes "1.2". As a result, every publish changes every file's
    /// hash.
    /// </summary>
    private ReleaseManifest Publish(long seq, params string[] files)
    {
        var game = Path.Combine(_dir, "game" + seq);
        foreach (var rel in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, rel))!);
            File.WriteAllText(Path.Combine(game, rel), rel + seq);
        }
        return Publisher.Publish(Repo, "live", "1." + seq, seq, game, "Game.exe");
    }

    /// <summary>
    /// minSequence is passed to the fetch, so a release older than it is refused before any plan is
    /// built.
    /// </summary>
    private async Task ApplyAsync(Patcher p, long minSequence = 0)
    {
        var r = await p.FetchReleaseAsync(minSequence, default);
        await p.ApplyAsync(r, p.BuildPlan(r.Manifest, Install), Install, new Progress<PatchProgress>(), default);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task FetchAcceptsOnlyATrustedSignatureForThisChannelAndSequence()
    {
        Publish(5, "Game.exe");
        var p = NewPatcher();
        Assert.Equal(5, (await p.FetchReleaseAsync(5, default)).Manifest.Sequence);
        // The release has sequence 5, so asking for at least 6 must be refused.
        await Assert.ThrowsAsync<PatchSecurityException>(() => p.FetchReleaseAsync(6, default));

        var env = JsonSerializer.Deserialize<SignedEnvelope>(File.ReadAllBytes(ReleaseFile), PatchJson.Options)!;
        // The payload is decoded, its version changed from "1.5" to "1.6", and re-encoded under
        // the old signature, so verification has to fail.
        env.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(env.Payload)).Replace("\"1.5\"", "\"1.6\"")));
        File.WriteAllBytes(ReleaseFile, JsonSerializer.SerializeToUtf8Bytes(env, PatchJson.Options));
        await Assert.ThrowsAsync<PatchSecurityException>(() => p.FetchReleaseAsync(0, default));

        using (var other = RSA.Create())
            Publisher.Publish(Repo, "live", "1.7", 7, Path.Combine(_dir, "game5"), "Game.exe", privateKeyXml: other.ToXmlString(true));
        await Assert.ThrowsAsync<PatchSecurityException>(() => p.FetchReleaseAsync(0, default));

        Publisher.Publish(Repo, "test", "1.8", 8, Path.Combine(_dir, "game5"), "Game.exe");
        // A validly signed release for channel "test", copied to the live path, must be refused,
        // so the release's own channel has to match the patcher's.
        File.Copy(Path.Combine(Repo, RepoLayout.Release("test")), ReleaseFile, overwrite: true);
        await Assert.ThrowsAsync<PatchSecurityException>(() => p.FetchReleaseAsync(0, default));
    }

    [Fact]
    public async Task UpdateRemovesDroppedFilesAndStrayExecutables()
    {
        Publish(1, "Game.exe", "data/a.pak", "data/old.pak");
        var p = NewPatcher();
        await ApplyAsync(p);
        Assert.Empty(p.VerifyInstall(p.LoadInstalled(Install)!, Install));

        // An executable that no manifest lists is placed in the install to show the plan removes
        // it.
        File.WriteAllText(Path.Combine(Install, "data", "stray.exe"), "x");
        // A key renamed only by letter case is one file on Windows, so it is not removed.
        Publish(2, "Game.exe", "data/A.pak");
        var plan = p.BuildPlan((await p.FetchReleaseAsync(1, default)).Manifest, Install);
        // Both files change content at sequence 2, for example Game.exe goes from "Game.exe1" to
        // "Game.exe2", so both are downloaded.
        Assert.Equal(new[] { "Game.exe", "data/A.pak" }, plan.Download);
        Assert.Equal(new[] { "data/old.pak", "data/stray.exe" }, plan.Remove);

        await ApplyAsync(p, 1);
        Assert.False(File.Exists(Path.Combine(Install, "data", "old.pak")));
        Assert.False(File.Exists(Path.Combine(Install, "data", "stray.exe")));
        Assert.Equal("Game.exe2", File.ReadAllText(Path.Combine(Install, "Game.exe")));
        Assert.Empty(p.VerifyInstall(p.LoadInstalled(Install)!, Install));
    }

    [Theory]
    [InlineData("Game.exeX", "해시")]   // same size, other hash
    [InlineData("Game.exe11", "크기")]  // one byte too many
    [InlineData("Game.ex", "크기")]     // one byte short
    public async Task AnObjectThatDiffersFromTheManifestIsRefused(string content, string reason)
    {
        var m = Publish(1, "Game.exe");
        // The object is overwritten under the manifest's hash. Against the original 9 bytes
        // "Game.exe1", the cases are 9 bytes with another hash, 10 bytes and 7 bytes.
        File.WriteAllText(Path.Combine(Repo, RepoLayout.Object(m.Files["Game.exe"].Sha256)), content);
        Assert.Contains(reason, (await Assert.ThrowsAsync<PatchSecurityException>(() => ApplyAsync(NewPatcher()))).Message);
        // No file may be left in the install after a refused object.
        Assert.Empty(Directory.GetFiles(Install, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ALinkInsideTheInstallFolderStopsThePlan()
    {
        var m = Publish(1, "Game.exe");
        Directory.CreateDirectory(Path.Combine(Install, "data"));
        // This calls the ln tool to make a symbolic link back to the temporary root, so BuildPlan
        // must refuse the install before touching anything.
        Process.Start("ln", $"-s {_dir} {Path.Combine(Install, "data", "link")}")!.WaitForExit();
        Assert.Throws<PatchSecurityException>(() => NewPatcher().BuildPlan(m, Install));
    }

    [Fact]
    public async Task AManifestPathOutsideTheFolderIsRefused()
    {
        var m = Publish(1, "Game.exe");
        m.Files["../evil.txt"] = m.Files["Game.exe"];
        // The entry is re-signed with the trusted key, so the signature passes and only the path
        // check in BuildPlan can refuse it.
        File.WriteAllBytes(ReleaseFile, Publisher.Sign(m, DevKey.PrivateXml));
        var p = NewPatcher();
        var fetched = await p.FetchReleaseAsync(0, default);
        Assert.Throws<PatchSecurityException>(() => p.BuildPlan(fetched.Manifest, Install));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
        // Rooted paths, doubled slashes, dot segments, backslashes, colons and question marks are
        // all rejected, while a plain relative path with forward slashes is accepted.
        foreach (var bad in new[] { "", "/etc/passwd", "a//b", "./a", "a\\b", "C:x", "a/b?" })
            Assert.False(SafePath.IsValid(bad, out _), bad);
        Assert.True(SafePath.IsValid("data/a.pak", out _));
    }

    [Fact]
    public async Task TheBannerComesBackOnlyWhenItMatches()
    {
        var banner = Path.Combine(_dir, "banner.png");
        File.WriteAllText(banner, "banner");
        var m = Publisher.Publish(Repo, "live", "1", 1, Directory.CreateDirectory(Path.Combine(_dir, "g")).FullName, "Game.exe", banner);
        var p = NewPatcher();
        Assert.Equal("banner", Encoding.UTF8.GetString((await p.FetchBannerAsync(m, default))!));
        // Overwriting the banner object with different bytes of the same length makes
        // FetchBannerAsync return null rather than throw.
        File.WriteAllText(Path.Combine(Repo, RepoLayout.Object(m.Banner!.Sha256)), "bannex");
        Assert.Null(await p.FetchBannerAsync(m, default));
    }

    [Fact]
    public async Task AMissingKeyIsNotFound()
    {
        // With nothing published, the missing release key comes back as an HttpRequestException
        // carrying NotFound.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => NewPatcher().FetchReleaseAsync(0, default));
        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }
}
