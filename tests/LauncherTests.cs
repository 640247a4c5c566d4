/*
 * Checks that launcher state survives a save and reload, and that both the signature check and the
 * self-update check refuse files that do not match. Each test runs with its own data folder: the
 * field initializer calls TempHome.Enter to create a fresh folder and point XDG_DATA_HOME at it,
 * and Dispose calls TempHome.Leave to clear the variable and delete the folder. The HOME
 * collection keeps these tests from running alongside each other while they change that
 * process-wide variable.
 */
using AssetOnlineLauncher;
using PcPatch;
using Xunit;

/// <summary>The rules the launcher's own classes carry, with HOME in a temporary folder.</summary>
[Collection("HOME")]
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this initializer gives every test its own
    /// empty folder.
    /// </summary>
    private readonly string _home = TempHome.Enter();

    public void Dispose() => TempHome.Leave(_home);

    [Fact]
    public void TheStateKeepsTheHighestSequencePerChannel()
    {
        var state = LauncherState.Load();
        state.InstallDir = "/games/AssetOnline";
        state.RecordSequence("live", 5);
        // Recording 3 after 5 must leave 5, so the stored value only ever rises; a channel never
        // recorded, like "test" below, reads 0.
        state.RecordSequence("live", 3);
        state.Save();
        var loaded = LauncherState.Load();
        Assert.Equal(5, loaded.MaxSequence("live"));
        Assert.Equal(0, loaded.MaxSequence("test"));
        Assert.Equal("/games/AssetOnline", loaded.InstallDir);
    }

    [Fact]
    public void AnUnreadableStateFileGivesAnEmptyState()
    {
        Directory.CreateDirectory(Installer.AppDir);
        // Malformed JSON in the state file must give an empty state from Load rather than an
        // exception.
        File.WriteAllText(Path.Combine(Installer.AppDir, "state.json"), "{ not json");
        var state = LauncherState.Load();
        Assert.Null(state.InstallDir);
        Assert.Equal(0, state.MaxSequence("live"));
    }

    [Fact]
    public void AnUnsignedFileIsRefused() =>
        Assert.ThrowsAny<Exception>(() => Authenticode.Require(typeof(Patcher).Assembly.Location, ""));

    [Fact]
    public async Task ASelfUpdateWhoseDownloadDoesNotMatchItsEntryIsRefused()
    {
        var repo = Path.Combine(_home, "repo");
        // The entry claims 3 bytes and a hash of 64 'a' characters, while the object stored under
        // that hash holds "exe", which is 3 bytes with a different hash, so only the hash check
        // can refuse it.
        var entry = new LauncherEntry { Version = "9.9.9", Size = 3, Sha256 = new string('a', 64) };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repo, RepoLayout.Object(entry.Sha256)))!);
        File.WriteAllText(Path.Combine(repo, RepoLayout.Object(entry.Sha256)), "exe");
        var exe = Application.ExecutablePath;
        // The write time is taken first so the test can show afterwards that the running
        // executable was left untouched.
        var before = File.GetLastWriteTimeUtc(exe);
        await Assert.ThrowsAsync<PatchSecurityException>(() =>
            SelfUpdater.TryUpdateAsync(entry, new FolderPatchSource(repo), [], default));
        Assert.Equal(before, File.GetLastWriteTimeUtc(exe));
        Assert.False(File.Exists(exe + ".new") || File.Exists(exe + ".old"));
    }
}

/// <summary>Points local application data at a new temporary folder for one test: Mono reads
/// HOME once, XDG_DATA_HOME every time.</summary>
public static class TempHome
{
    public static string Enter()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // This guards that AppDir really follows the new variable, so no test writes into the real
        // data folder.
        Assert.StartsWith(home, Installer.AppDir);
        return home;
    }

    public static void Leave(string home)
    {
        // The variable is cleared before the delete, so later code does not resolve paths into a
        // folder that is gone.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(home, recursive: true);
    }
}
