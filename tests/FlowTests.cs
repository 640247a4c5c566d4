using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;
using AssetOnlineLauncher;
using PcPatch;
using Xunit;

/// <summary>
/// The launcher's flows through MainForm against the stand-in patch server (stubs/setup.sh, then
/// stubs/patch_server.py), in sandbox mode; what must run as the real program runs the built
/// launcher as its own process. Needs a display (xvfb-run) and xdotool.
/// </summary>
[Collection("HOME")]
public sealed class FlowTests : IDisposable
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/out"));
    private static readonly string Repo = Path.Combine(Stubs, "www", "yacha");
    private static readonly string LauncherExe = Path.Combine(AppContext.BaseDirectory, "AssetOnlineLauncher.exe");
    /// <summary>
    /// The initializer runs before the constructor, so each test has its own data folder before the
    /// sandbox variable is set.
    /// </summary>
    private readonly string _home = TempHome.Enter();
    private readonly List<Window> _windows = new();
    private string Sandbox => Path.Combine(_home, "sandbox");
    private string InstallDir => Path.Combine(Sandbox, "AssetOnline");

    public FlowTests()
    {
        // Removes releases left by an earlier test, so each test starts with nothing published.
        if (Directory.Exists(Repo)) Directory.Delete(Repo, recursive: true);
        Environment.SetEnvironmentVariable(Installer.SandboxVariable, Sandbox);
    }

    public void Dispose()
    {
        _windows.ForEach(w => w.Dispose());
        // Cleared before the folder is deleted, so the next test in the collection does not
        // inherit it.
        Environment.SetEnvironmentVariable(Installer.SandboxVariable, null);
        TempHome.Leave(_home);
    }

    /// <summary>A game folder: the signed stand-in game and data files whose text names the sequence.</summary>
    private string Game(long seq, params string[] data)
    {
        // E.g. Game(2, "a.pak") creates game2 with data/a.pak reading "a.pak2".
        var dir = Directory.CreateDirectory(Path.Combine(_home, "game" + seq, "data")).Parent!.FullName;
        File.Copy(Path.Combine(Stubs, "AssetOnline.exe"), Path.Combine(dir, "AssetOnline.exe"), overwrite: true);
        foreach (var d in data) File.WriteAllText(Path.Combine(dir, "data", d), d + seq);
        return dir;
    }

    /// <summary>
    /// Version "1.&lt;seq&gt;" on channel live, e.g. 1.3 for sequence 3.
    /// </summary>
    private void Publish(long seq, params string[] data) =>
        Publisher.Publish(Repo, "live", "1." + seq, seq, Game(seq, data), "AssetOnline.exe");

    private Window Open(params string[] args)
    {
        var w = new Window(args);
        _windows.Add(w);
        return w;
    }

    private Window Installed()
    {
        Publish(1, "a.pak", "b.pak");
        var w = Open();
        // The install button shows only once a release has been fetched and a folder is being
        // asked for.
        w.Until(() => w.Shows("_install"), "the folder choice");
        w.Click("_install");
        w.WaitFor("업데이트 완료");
        return w;
    }

    private Process Run(string exe, string args, bool sandbox)
    {
        // The child gets HOME set explicitly because Mono reads HOME once at start; without
        // sandbox it acts as a real install.
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = _home;
        if (!sandbox) psi.EnvironmentVariables.Remove(Installer.SandboxVariable);
        return Process.Start(psi)!;
    }

    [Fact]
    public void FirstRunWithNothingPublishedSaysSoThenRetryReachesTheFolderChoice()
    {
        var w = Open();
        w.WaitFor("아직 배포된 게임이 없거나");
        Publish(1, "a.pak");
        w.Click("_retry");
        w.Until(() => w.Shows("_install"), "the folder choice");
        // The path box starts at the sandbox default.
        Assert.Equal(InstallDir, w.On(() => w.Get<TextBox>("_path").Text));
    }

    [Fact]
    public void FirstInstallDownloadsVerifiesAndIsReady()
    {
        Installed();
        Assert.True(File.Exists(Path.Combine(InstallDir, Patcher.InstalledReleaseName)));
        Assert.True(File.Exists(Path.Combine(InstallDir, ".yacha_install")));
        Assert.Equal("b.pak1", File.ReadAllText(Path.Combine(InstallDir, "data", "b.pak")));
    }

    [Fact]
    public void InstallRefusesAnEmptyOrRelativePathAndAFolderWithOtherFiles()
    {
        Publish(1, "a.pak");
        var w = Open();
        w.Until(() => w.Shows("_install"), "the folder choice");
        var other = Directory.CreateDirectory(Path.Combine(_home, "other")).FullName;
        File.WriteAllText(Path.Combine(other, "mine.txt"), "");
        // A blank path, a relative path and a folder holding another file; each must only show a
        // message box.
        foreach (var path in new[] { " ", "games/AssetOnline", other })
        {
            w.On(() => w.Get<TextBox>("_path").Text = path);
            w.Click("_install");
            w.CloseMessageBox();
        }
        // The foreign folder is untouched, no install folder is recorded and the sandbox was never
        // created.
        Assert.Equal(new[] { Path.Combine(other, "mine.txt") }, Directory.GetFiles(other));
        Assert.Null(LauncherState.Load().InstallDir);
        Assert.False(Directory.Exists(Sandbox));
    }

    [Fact]
    public void TheNextStartIsUpToDate()
    {
        Installed().Dispose();
        // The release record alone marks the folder as this launcher's install.
        File.Delete(Path.Combine(InstallDir, ".yacha_install"));
        Open().WaitFor("최신 버전입니다");
    }

    [Fact]
    public void ANewerReleaseIsOfferedAndItsUpdateRemovesADroppedFile()
    {
        Installed().Dispose();
        Publish(2, "a.pak");
        var w = Open();
        w.WaitFor("업데이트가 있습니다");
        w.Click("_patch");
        w.WaitFor("업데이트 완료");
        Assert.Equal("a.pak2", File.ReadAllText(Path.Combine(InstallDir, "data", "a.pak")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "data", "b.pak")));
    }

    [Fact]
    public void ALowerSequenceOrAnotherKeyIsRefused()
    {
        var state = LauncherState.Load();
        // Sequence 5 is recorded, so release 3 is below it; release 9 is then signed with an
        // untrusted key.
        state.RecordSequence("live", 5);
        state.Save();
        Publish(3, "a.pak");
        using (var w = Open()) w.WaitFor("보안 확인에 실패");
        using (var other = RSA.Create())
            Publisher.Publish(Repo, "live", "1.9", 9, Game(9), "AssetOnline.exe", privateKeyXml: other.ToXmlString(true));
        Open().WaitFor("보안 확인에 실패");
        Assert.False(Directory.Exists(Sandbox));
    }

    [Fact]
    public void CancelDuringADownloadThenRetryFinishes()
    {
        var game = Game(1, "a.pak");
        // 4 << 20 = 4,194,304 zero bytes, enough that the download is still running when cancel is
        // pressed.
        File.WriteAllBytes(Path.Combine(game, "data", "big.pak"), new byte[4 << 20]);
        Publisher.Publish(Repo, "live", "1.1", 1, game, "AssetOnline.exe");
        var w = Open();
        w.Until(() => w.Shows("_install"), "the folder choice");
        // The user cancels as soon as the first progress shows.
        var detail = w.Get<Label>("_detail");
        EventHandler? cancel = null;
        // Runs on the UI thread from TextChanged, so PerformClick is a direct call; it
        // unsubscribes first so it fires only once.
        cancel = (_, _) =>
        {
            // An empty detail means no progress has been reported yet.
            if (detail.Text == "") return;
            detail.TextChanged -= cancel;
            w.Get<Button>("_cancel").PerformClick();
        };
        w.On(() => detail.TextChanged += cancel);
        w.Click("_install");
        w.WaitFor("다운로드를 취소했습니다");
        w.Click("_retry");
        // Retry leads to an update offer, not to the folder choice again.
        w.WaitFor("업데이트가 있습니다");
        w.Click("_patch");
        w.WaitFor("업데이트 완료");
    }

    [Fact]
    public void PlayRepairsAChangedGameStartsASignedOneAndRefusesAnUnsignedOne()
    {
        var w = Installed();
        var exe = Path.Combine(InstallDir, "AssetOnline.exe");
        var started = Path.Combine(InstallDir, "started.txt");
        // Appending changes size and hash, so play finds the game damaged.
        File.AppendAllText(exe, "changed");
        w.Click("_play");
        w.WaitFor("손상되었거나");
        w.Click("_patch");
        w.WaitFor("업데이트 완료");
        w.Click("_play");
        // Starting the game closes the launcher.
        w.Exited();
        Window.Eventually(() => File.Exists(started), () => "the game's record");
        // The record's first line must be the install folder.
        Assert.StartsWith(InstallDir + "\n", File.ReadAllText(started));

        File.Delete(started);
        var game = Game(2);
        // The release itself is validly signed, so only the check on play can refuse the unsigned
        // game.
        File.Copy(Path.Combine(Stubs, "AssetOnline.unsigned.exe"), Path.Combine(game, "AssetOnline.exe"), overwrite: true);
        Publisher.Publish(Repo, "live", "1.2", 2, game, "AssetOnline.exe");
        w = Open();
        w.WaitFor("업데이트가 있습니다");
        w.Click("_patch");
        w.WaitFor("업데이트 완료");
        w.Click("_play");
        w.CloseMessageBox();
        // Gives a wrongly started game a second to write its record before its absence is
        // asserted.
        Thread.Sleep(1000);
        Assert.False(File.Exists(started));
    }

    [Fact]
    public void TheBannerFromTheReleaseIsShown()
    {
        var banner = Path.Combine(_home, "banner.png");
        using (var bmp = new Bitmap(64, 22)) bmp.Save(banner, ImageFormat.Png);
        Publisher.Publish(Repo, "live", "1.1", 1, Game(1), "AssetOnline.exe", banner);
        var w = Open();
        var panel = w.Get<BannerPanel>("_banner");
        // Width 64 tells the published image apart from any other.
        var image = typeof(BannerPanel).GetField("_image", BindingFlags.NonPublic | BindingFlags.Instance)!;
        w.Until(() => image.GetValue(panel) is Image { Width: 64 }, "the banner");
    }

    [Fact]
    public void OutsideTheSandboxItInstallsItselfAndUninstallRemovesEverything()
    {
        Installed().Dispose();
        var installed = Path.Combine(Installer.AppDir, Path.GetFileName(LauncherExe));
        var shortcut = Path.Combine(_home, "Desktop", "AssetOnline.url");
        // Mono keeps HKCU under .mono/registry with lower-cased key names; the uninstall string is
        // XML-escaped there.
        var registry = Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/assetonline/values.xml");
        using (var launcher = Run(LauncherExe, "", sandbox: false))
        {
            // The registry entry is written last, and its file may at first be only part written.
            Window.Eventually(() => File.Exists(shortcut) && File.Exists(registry)
                             && File.ReadAllText(registry).Contains($"&quot;{installed}&quot; --uninstall"), () => "the launcher's install");
            // The launcher keeps running after installing itself, so it is killed once the install
            // shows.
            launcher.Kill();
        }

        using (var uninstall = Run(installed, "--uninstall", sandbox: false))
        {
            // Yes to the question, then OK to the notice, each once its box has the focus.
            Xdotool("search --sync --name \"^AssetOnline .\" sleep 1 key Return");
            // The first pattern needs a character after the name, the second matches the bare
            // name, so each key press goes to its own box.
            Xdotool("search --sync --name \"^AssetOnline$\" sleep 1 key Return");
            Assert.True(uninstall.WaitForExit(30000));
        }
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(File.Exists(shortcut));
        Assert.False(File.Exists(registry));
        // The launcher's folder goes only after the uninstall process exits, so it is polled.
        Window.Eventually(() => !Directory.Exists(Installer.AppDir), () => "the launcher's folder to go");
    }

    private static void Xdotool(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!;
        Assert.True(p.WaitForExit(30000), "xdotool " + args);
    }

    [Fact]
    public void SelfUpdateReplacesTheLauncherAndStartsTheNewOneWithTheSameArguments()
    {
        var copy = Directory.CreateDirectory(Path.Combine(_home, "launcher")).FullName;
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(LauncherExe)!))
            File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        var next = Path.Combine(Stubs, "AssetOnline.unsigned.exe");
        // The launcher entry names another file as version 9.9.9; running it writes started.txt.
        Publisher.Publish(Repo, "live", "1.1", 1, Game(1), "AssetOnline.exe", launcher: ("9.9.9", next));
        // Runs a copy so the replacement never touches the build output.
        using (var launcher = Run(Path.Combine(copy, Path.GetFileName(LauncherExe)), "--channel live", sandbox: true))
            Assert.True(launcher.WaitForExit(60000));
        Assert.Equal(File.ReadAllBytes(next), File.ReadAllBytes(Path.Combine(copy, Path.GetFileName(LauncherExe))));
        Window.Eventually(() => File.Exists(Path.Combine(copy, "started.txt")), () => "the new launcher");
        // The new launcher must have received exactly the arguments given to the old one.
        Assert.EndsWith("\n--channel live\n", File.ReadAllText(Path.Combine(copy, "started.txt")));
    }
}

/// <summary>
/// A MainForm shown as Program shows it, used the way a user would. Every window runs on one UI
/// thread for the whole test run, since Mono posts all async continuations to the thread that
/// first made a control; that thread's message loop starts again after Application.Exit.
/// </summary>
public sealed class Window : IDisposable
{
    /// <summary>
    /// Static, so the UI thread starts on first use and lasts for the whole test run.
    /// </summary>
    private static readonly Control Host = StartUiThread();
    private readonly MainForm _form;

    public Window(string[] args) => _form = On(() => { var f = new MainForm(args); f.Show(); return f; });

    private static Control StartUiThread()
    {
        Control? host = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The control is made on the new thread so Invoke marshals onto it; ready is set only
            // once its handle exists.
            host = new Control();
            host.CreateControl();
            ready.Set();
            while (true) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host!;
    }

    public T Get<T>(string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

    /// <summary>
    /// Invoke blocks until the delegate has run on the UI thread and rethrows its exception.
    /// </summary>
    public T On<T>(Func<T> f) => (T)Host.Invoke(f);

    public void On(Action a) => Host.Invoke(a);

    public bool Shows(string control) => Get<Control>(control).Visible;

    /// <summary>Clicks without waiting, since a click may open a modal message box.</summary>
    public void Click(string button) => Host.BeginInvoke(() => Get<Button>(button).PerformClick());

    /// <summary>Polls for up to a minute.</summary>
    public static void Eventually(Func<bool> condition, Func<string> what)
    {
        // Checks every 100 ms and fails after 60 s.
        for (var sw = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            if (sw.Elapsed.TotalSeconds > 60) Assert.Fail("timed out waiting for " + what());
    }

    public void Until(Func<bool> condition, string what) =>
        Eventually(() => On(condition), () => $"{what}; status: {On(() => Get<Label>("_status").Text)}");

    public void WaitFor(string status) =>
        Until(() => Get<Label>("_status") is { Visible: true } l && l.Text.Contains(status), status);

    public void CloseMessageBox()
    {
        // Assumes this launcher is the only other open form, so a second form is the message box.
        Until(() => Application.OpenForms.Count > 1, "a message box");
        On(() => Application.OpenForms.Cast<Form>().First(f => f != _form).Close());
        Until(() => Application.OpenForms.Count == 1, "the message box to close");
    }

    public void Exited() => Until(() => _form.IsDisposed, "the launcher to exit");

    /// <summary>
    /// The form may already be disposed, e.g. after the game started.
    /// </summary>
    public void Dispose() => On(() => { if (!_form.IsDisposed) _form.Close(); });
}
