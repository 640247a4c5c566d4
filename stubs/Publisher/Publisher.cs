// Stand-in for the release publisher, which is not part of this project: writes a signed release
// in the repository layout (RepoLayout) from a folder of game files. It signs with the development
// key of DevKey.cs unless it is given another one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PcPatch;

public static class Publisher
{
    /// <summary>
    /// publish REPO CHANNEL VERSION SEQUENCE GAME_DIR GAME_EXE [--banner FILE] [--launcher VERSION FILE]
    /// REPO is the folder served as https://patch.example/yacha.
    /// </summary>
    public static int Main(string[] a)
    {
        if (a.Length < 6) { Console.Error.WriteLine("usage: Publisher REPO CHANNEL VERSION SEQUENCE GAME_DIR GAME_EXE [--banner FILE] [--launcher VERSION FILE]"); return 2; }
        var b = Array.IndexOf(a, "--banner");
        var l = Array.IndexOf(a, "--launcher");
        var m = Publish(a[0], a[1], a[2], long.Parse(a[3]), a[4], a[5], b > 0 ? a[b + 1] : null,
                        l > 0 ? (a[l + 1], a[l + 2]) : null);
        Console.WriteLine($"published {m.Channel} {m.Version} (sequence {m.Sequence}, {m.Files.Count} files)");
        return 0;
    }

    public static ReleaseManifest Publish(string repo, string channel, string version, long sequence, string gameDir,
        string gameExe, string? banner = null, (string Version, string File)? launcher = null, string? privateKeyXml = null)
    {
        var m = new ReleaseManifest
        {
            Product = RepoLayout.Product, Channel = channel, Version = version, Sequence = sequence,
            IssuedUtc = DateTimeOffset.UtcNow, GameExe = gameExe,
        };
        foreach (var f in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories))
            m.Files[Path.GetRelativePath(gameDir, f).Replace(Path.DirectorySeparatorChar, '/')] = Store(repo, f);
        if (banner != null) m.Banner = Store(repo, banner);
        if (launcher is var (v, file))
        {
            var e = Store(repo, file);
            m.Launcher = new LauncherEntry { Version = v, Size = e.Size, Sha256 = e.Sha256 };
        }
        var release = Path.Combine(repo, RepoLayout.Release(channel));
        Directory.CreateDirectory(Path.GetDirectoryName(release)!);
        File.WriteAllBytes(release, Sign(m, privateKeyXml ?? DevKey.PrivateXml));
        return m;
    }

    /// <summary>The envelope that ReleaseSigning.Verify reads.</summary>
    public static byte[] Sign(ReleaseManifest m, string privateKeyXml)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        var payload = JsonSerializer.SerializeToUtf8Bytes(m, PatchJson.Options);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope
        {
            KeyId = ReleaseSigning.KeyId(rsa.ToXmlString(false)),
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        }, PatchJson.Options);
    }

    private static FileEntry Store(string repo, string file)
    {
        var e = new FileEntry { Size = new FileInfo(file).Length, Sha256 = ReleaseSigning.Sha256File(file) };
        var dest = Path.Combine(repo, RepoLayout.Object(e.Sha256));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(file, dest, overwrite: true);
        return e;
    }
}
