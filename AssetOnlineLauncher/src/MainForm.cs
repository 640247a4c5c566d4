using System.Diagnostics;
using System.Net.Http;
using PcPatch;

namespace AssetOnlineLauncher;

/// <summary>The launcher UI: first-run install, update check, patching and game start.</summary>
public sealed class MainForm : Form
{
    private readonly string[] _args;
    private readonly IPatchSource _source;
    private readonly Patcher _patcher;
    private CancellationTokenSource? _cts;

    private FetchedRelease? _remote;
    private PatchPlan? _plan;
    private BannerPanel? _banner;

    // Shown when the release manifest is not found (404): nothing published yet
    // or the server is under maintenance.
    private const string NoReleaseText =
        "아직 배포된 게임이 없거나 점검 중입니다. 잠시 후 다시 시도해 주세요.";

    private const string Title = "AssetOnline";

    // fixed install dir, set by StartFlowAsync (saved state) and OnInstall.
    private string _installDir = "";

    private readonly Label _prompt = new();
    private readonly TextBox _path = new();
    private readonly Button _browse = new();
    private readonly CheckBox _chkDesktop = new();
    private readonly Button _install = new();
    private readonly Button _patch = new();
    private readonly Button _play = new();
    private readonly Button _cancel = new();
    private readonly Button _retry = new();
    private readonly Label _status = new();
    private readonly FlatProgressBar _bar = new();
    private readonly Label _detail = new();
    private readonly Label _foot = new();
    private bool _desktopPref = true;

    // ── Colours ──
    private static readonly Color Bg = Color.FromArgb(20, 21, 30);
    private static readonly Color Panel = Color.FromArgb(38, 40, 54);
    private static readonly Color Accent = Color.FromArgb(96, 122, 240);
    private static readonly Color Green = Color.FromArgb(58, 182, 118);
    private static readonly Color TextMain = Color.White;
    private static readonly Color TextSub = Color.FromArgb(170, 176, 194);

    public MainForm(string[] args)
    {
        _args = args;
        var channel = ArgValue("--channel") ?? "live";
        // An unknown channel name falls back to live and is not rejected.
        if (!RepoLayout.IsChannel(channel)) channel = "live";

        _source = CreateSource();
        _patcher = new Patcher(_source, LauncherSettings.TrustedKeys, channel);

        BuildUi();
        Load += async (_, _) => await OnLoadedAsync();
    }

    private IPatchSource CreateSource()
    {
        return new HttpPatchSource("https://patch.example/yacha");
    }

    private string? ArgValue(string name)
    {
        var i = Array.FindIndex(_args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A flag given as the last argument has no value and returns null.
        return i >= 0 && i + 1 < _args.Length ? _args[i + 1] : null;
    }

    // ─────────────────────────────── UI construction ───────────────────────────────
    private void BuildUi()
    {
        // Only channels other than live show their name in the window title.
        Text = Title + (_patcher.Channel == "live" ? "" : $"  [{_patcher.Channel}]");
        ClientSize = new Size(640, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        Font = new Font("Segoe UI", 9.5f);

        // If the icon can't be extracted, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        // Top: image banner (filled async from the signed manifest) + title.
        _banner = new BannerPanel(Title, "게임 런처 · 자동 업데이트") { Dock = DockStyle.Top, Height = 224 };
        Controls.Add(_banner);

        const int Left = 28;
        const int Inner = 584;  // 640 − 2×28
        int top = 244;

        // Setup (shown only until a managed install exists)
        _prompt.Text = "게임을 설치할 폴더를 선택하세요. (비어 있는 폴더)";
        _prompt.ForeColor = TextSub;
        _prompt.AutoSize = true;
        _prompt.Location = new Point(Left, top);
        Controls.Add(_prompt);

        _path.Location = new Point(Left, top + 26);
        _path.Width = Inner - 112;
        _path.BackColor = Panel;
        _path.ForeColor = TextMain;
        _path.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_path);

        StyleButton(_browse, "찾아보기", Panel, TextMain, radius: 8);
        _browse.Location = new Point(Left + Inner - 104, top + 25);
        _browse.Size = new Size(104, 28);
        _browse.Click += OnBrowse;
        Controls.Add(_browse);

        _chkDesktop.Text = "바탕화면에 바로가기 만들기";
        _chkDesktop.ForeColor = TextSub;
        _chkDesktop.BackColor = Bg;
        _chkDesktop.AutoSize = true;
        _chkDesktop.Checked = true;
        _chkDesktop.Location = new Point(Left, top + 70);
        Controls.Add(_chkDesktop);

        StyleButton(_install, "설치  ▶", Accent, TextMain, radius: 12);
        _install.Location = new Point(Left + Inner - 176, top + 104);
        _install.Size = new Size(176, 50);
        _install.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        _install.Click += OnInstall;
        Controls.Add(_install);

        // Status + progress + detail (same spot; the single shared content area)
        _status.ForeColor = TextMain;
        _status.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        _status.AutoSize = false;
        _status.Size = new Size(Inner, 60);
        _status.Location = new Point(Left, top + 4);
        _status.Visible = false;
        Controls.Add(_status);

        _bar.Location = new Point(Left, top + 40);
        _bar.Size = new Size(Inner, 16);
        _bar.Fill = Accent;
        _bar.Track = Color.FromArgb(56, 58, 80);
        _bar.Visible = false;
        Controls.Add(_bar);

        _detail.ForeColor = TextSub;
        _detail.AutoSize = false;
        _detail.Size = new Size(Inner, 42);
        _detail.Location = new Point(Left, top + 64);
        _detail.Visible = false;
        Controls.Add(_detail);

        StyleButton(_cancel, "취소", Panel, TextMain, radius: 12);
        _cancel.Location = new Point(Left, top + 112);
        _cancel.Size = new Size(Inner, 46);
        _cancel.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _cancel.Visible = false;
        _cancel.Click += OnCancel;
        Controls.Add(_cancel);

        StyleButton(_patch, "업데이트", Accent, TextMain, radius: 14);
        _patch.Location = new Point(Left, top + 110);
        _patch.Size = new Size(Inner, 54);
        _patch.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        _patch.Visible = false;
        _patch.Click += OnPatch;
        Controls.Add(_patch);

        StyleButton(_play, "게임 시작", Green, TextMain, radius: 14);
        _play.Location = new Point(Left, top + 110);
        _play.Size = new Size(Inner, 54);
        _play.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _play.Visible = false;
        _play.Click += OnPlay;
        Controls.Add(_play);

        StyleButton(_retry, "다시 시도", Panel, TextMain, radius: 14);
        _retry.Location = new Point(Left, top + 110);
        _retry.Size = new Size(Inner, 54);
        _retry.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        _retry.Visible = false;
        _retry.Click += OnRetry;
        Controls.Add(_retry);

        // Bottom: the launcher version
        _foot.Dock = DockStyle.Bottom;
        _foot.Height = 24;
        _foot.TextAlign = ContentAlignment.MiddleRight;
        _foot.ForeColor = Color.FromArgb(110, 116, 134);
        _foot.Padding = new Padding(0, 0, 12, 0);
        _foot.Text = "런처 2.0.3";
        Controls.Add(_foot);
    }

    /// <summary>Flat button styling with a hover highlight and rounded corners.</summary>
    private static void StyleButton(Button b, string text, Color back, Color fore, int radius)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = back;
        b.ForeColor = fore;
        b.FlatAppearance.BorderSize = 0;
        b.Cursor = Cursors.Hand;
        b.MouseEnter += (_, _) => { if (b.Enabled) b.BackColor = ControlPaint.Light(back, 0.18f); };
        b.MouseLeave += (_, _) => b.BackColor = back;
        Ui.Round(b, radius);
    }

    // Buttons/progress for the action states. All default to hidden; each state
    // reveals only what it needs.
    private void HideAllActions()
    {
        // Every state method calls this first, so at most one action button is visible in the
        // shared area at a time.
        _cancel.Visible = _retry.Visible = false;
        _play.Visible = _patch.Visible = _bar.Visible = _detail.Visible = false;
    }

    // Shows/hides the install-folder picker.
    private void ShowSetup()
    {
        _prompt.Visible = _path.Visible = _browse.Visible = _chkDesktop.Visible = _install.Visible = true;
        _status.Visible = false;
        HideAllActions();
    }

    private void HideSetup()
    {
        _prompt.Visible = _path.Visible = _browse.Visible = _chkDesktop.Visible = _install.Visible = false;
    }

    // Plain informational/in-progress message (no actions). Callers add buttons.
    private void ShowStatus(string msg)
    {
        HideSetup();
        _status.Text = msg;
        _status.Visible = true;
        HideAllActions();
    }

    // In-progress download: status + cancel. Progress fills in via OnProgress.
    private void ShowDownloading(string msg)
    {
        ShowStatus(msg);
        _bar.Value = 0;
        _bar.Visible = true;
        _detail.Text = "";
        _detail.Visible = true;
        _cancel.Visible = true;
        _cancel.Enabled = true;
    }

    // An update is available: status with the download size + 업데이트.
    private void ShowUpdateAvailable(long bytes)
    {
        ShowStatus($"업데이트가 있습니다  ({Human(bytes)})");
        _patch.Visible = true;
        _patch.Enabled = true;
    }

    // Ready to play: status (e.g. 최신 버전입니다) + 게임 시작.
    private void ShowReady(string msg)
    {
        ShowStatus(msg);
        _play.Visible = true;
        _play.Enabled = true;
    }

    // Recoverable failure (no server / patch failed): status + 다시 시도 (Retry).
    private void ShowBlocked(string msg)
    {
        ShowStatus(msg);
        _retry.Visible = true;
        _retry.Enabled = true;
    }

    // ─────────────────────────────── State flow ───────────────────────────────

    private async Task OnLoadedAsync()
    {
        SelfUpdater.CleanupOld();
        await StartFlowAsync();
    }

    private async Task StartFlowAsync()
    {
        var state = LauncherState.Load();
        // A managed install stays fixed at this path.
        if (state.InstallDir is not null && IsManagedInstall(state.InstallDir))
        {
            _installDir = state.InstallDir;
            _desktopPref = state.DesktopShortcut;
            await CheckUpdatesAsync();
            return;
        }
        await PreInstallCheckAsync();
    }

    /// <summary>First run: connect so a missing release says "not posted yet" —
    /// block early, before any folder choice or file work.</summary>
    private async Task PreInstallCheckAsync()
    {
        ShowStatus("서버 확인 중...");
        _cts = new CancellationTokenSource();
        try
        {
            var state = LauncherState.Load();
            // The highest sequence seen on this channel is passed in, and the new one is recorded
            // and saved only after the fetch succeeds, so a failed fetch leaves the stored value
            // as it was.
            _remote = await _patcher.FetchReleaseAsync(state.MaxSequence(_patcher.Channel), _cts.Token);
            state.RecordSequence(_patcher.Channel, _remote.Manifest.Sequence);
            state.Save();
            // The banner task is not awaited, so a slow or failing banner download never holds up
            // the update check; the banner method catches all of its own errors.
            _ = ShowSignedBannerAsync(_remote.Manifest);
            // Self-update before doing anything; a restart ends this process.
            var restarted = false;
            // Cancellation is rethrown so it reaches the outer handler. Any other self-update
            // error is logged and the current launcher carries on.
            try { restarted = await SelfUpdater.TryUpdateAsync(_remote.Manifest.Launcher, _source, _args, _cts.Token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { LogLauncherError("런처 자체 업데이트 실패(기존 런처로 계속)", ex); }
            // A true result means a replacement launcher has been started, so this process exits
            // before touching any game files.
            if (restarted) { Application.Exit(); return; }

            _plan = null;
            _path.Text = SuggestInstallDir();
            ShowSetup();
        }
        catch (OperationCanceledException) { ShowBlocked("확인이 취소되었습니다. 다시 시도하세요."); }
        catch (PatchSecurityException ex)
        {
            LogLauncherError("보안 확인 실패", ex);
            ShowBlocked("보안 확인에 실패해 게임을 설치할 수 없습니다.\n" + ex.Message);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            LogLauncherError("배포된 릴리스 없음", ex);
            ShowBlocked(NoReleaseText);
        }
        catch (Exception ex)
        {
            LogLauncherError("서버 확인 실패", ex);
            ShowBlocked("패치 서버에 연결할 수 없습니다. 인터넷 연결을 확인하세요.\n로그: " + LauncherLogPath);
        }
    }

    private async Task CheckUpdatesAsync()
    {
        ShowStatus("업데이트 확인 중...");
        _cts = new CancellationTokenSource();
        try
        {
            var state = LauncherState.Load();
            _remote = await _patcher.FetchReleaseAsync(state.MaxSequence(_patcher.Channel), _cts.Token);
            state.RecordSequence(_patcher.Channel, _remote.Manifest.Sequence);
            state.Save();
            _ = ShowSignedBannerAsync(_remote.Manifest);
            // Self-update before the game-file work; a restart ends this process.
            var restarted = false;
            try { restarted = await SelfUpdater.TryUpdateAsync(_remote.Manifest.Launcher, _source, _args, _cts.Token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { LogLauncherError("런처 자체 업데이트 실패(기존 런처로 계속)", ex); }
            if (restarted) { Application.Exit(); return; }
            ShowStatus("파일 확인 중...");

            var remote = _remote.Manifest;
            // The plan is built on a thread-pool thread because comparing the install against the
            // manifest can be slow and would freeze the UI.
            _plan = await Task.Run(() => _patcher.BuildPlan(remote, _installDir));

            if (_plan.UpToDate)
            {
                // An already current install still runs the finalize step, so missing shortcuts or
                // a missing registration entry are recreated on every start.
                FinalizeInstall(remote);
                ShowReady($"최신 버전입니다.  ({remote.Version})");
            }
            else
            {
                ShowUpdateAvailable(_plan.TotalBytes);
            }
        }
        catch (OperationCanceledException) { ShowBlocked("확인이 취소되었습니다. 다시 시도하세요."); }
        catch (PatchSecurityException ex)
        {
            LogLauncherError("보안 확인 실패", ex);
            ShowBlocked("보안 확인에 실패해 게임을 실행할 수 없습니다.\n" + ex.Message);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // No release has been posted yet (404 on the release manifest). Show the
            // notice and a retry button instead of a generic "can't connect" error.
            LogLauncherError("배포된 릴리스 없음", ex);
            ShowBlocked(NoReleaseText);
        }
        catch (Exception ex)
        {
            LogLauncherError("업데이트 확인 실패", ex);
            ShowBlocked("패치 서버에 연결할 수 없습니다. 인터넷 연결을 확인하세요.\n로그: " + LauncherLogPath);
        }
    }

    /// <summary>Downloads + shows the signed header banner, if the release has one.
    /// Silent on any failure: banner is decorative.</summary>
    private async Task ShowSignedBannerAsync(ReleaseManifest m)
    {
        try
        {
            var bytes = await _patcher.FetchBannerAsync(m, CancellationToken.None);
            // A release without a banner returns null, and the built-in title banner stays in
            // place.
            if (bytes is not null) _banner?.SetImage(bytes);
        }
        catch { /* decorative */ }
    }

    private async void OnRetry(object? sender, EventArgs e) => await StartFlowAsync();

    // First-install target: a fixed folder under local app data (or the sandbox dir).
    // Check a handful of candidates.
    private static string SuggestInstallDir()
    {
        var parent = Installer.SandboxDir
                     ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Candidate names are AssetOnline, then AssetOnline2 up to AssetOnline9. If none of them
        // is usable, a name with the current date is returned without checking it.
        for (int i = 1; i < 10; i++)
        {
            var candidate = Path.Combine(parent, "AssetOnline" + (i == 1 ? "" : i.ToString()));
            if (IsUsableInstallDir(candidate)) return candidate;
        }
        return Path.Combine(parent, $"AssetOnline_{DateTime.Now:yyyyMMdd}");
    }

    private async void OnInstall(object? sender, EventArgs e)
    {
        var dir = _path.Text.Trim();
        // Relative paths are rejected so the install never depends on the process's current
        // directory.
        if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
        { MessageBox.Show(this, "설치 폴더를 선택하세요.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        dir = Path.GetFullPath(dir);

        // Fixed install: never reuse someone's unrelated folder. A previous install
        // declared itself with a marker — use that one; otherwise the folder must be
        // fresh/empty.
        if (!IsUsableInstallDir(dir))
        { MessageBox.Show(this, $"이 폴더에는 다른 파일이 들어 있습니다.\n비어 있는 폴더를 선택하세요.\n\n{dir}", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, InstallMarker), ""); }
        catch (Exception ex) { MessageBox.Show(this, $"폴더를 만들 수 없습니다:\n{ex.Message}", Title, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

        _installDir = dir;
        var state = LauncherState.Load();
        state.InstallDir = dir;
        state.DesktopShortcut = _desktopPref = _chkDesktop.Checked;
        state.Save();
        // The prefetched release is cleared so the download step fetches it again for the chosen
        // folder.
        _remote = null; // fresh fetch for the chosen folder
        _plan = null;

        await DownloadAndFinishAsync();
    }

    private async void OnPatch(object? sender, EventArgs e) => await DownloadAndFinishAsync();

    private void OnCancel(object? sender, EventArgs e)
    {
        _cancel.Enabled = false;
        try { _cts?.Cancel(); } catch { }
    }

    private async Task DownloadAndFinishAsync()
    {
        ShowDownloading("다운로드 중...");
        _cts = new CancellationTokenSource();
        try
        {
            // Resolve the signed release: reuse the one prefetched for this folder,
            // or fetch it now when entering from the install button.
            if (_remote is null)
            {
                var state = LauncherState.Load();
                _remote = await _patcher.FetchReleaseAsync(state.MaxSequence(_patcher.Channel), _cts.Token);
                state.RecordSequence(_patcher.Channel, _remote.Manifest.Sequence);
                state.Save();
            }
            var release = _remote;
            // A plan is reused only when one is already cached; every failure path sets it to null
            // so the next attempt compares the files again.
            var plan = _plan ?? await Task.Run(() => _patcher.BuildPlan(release.Manifest, _installDir));

            if (!plan.UpToDate)
            {
                var progress = new Progress<PatchProgress>(OnProgress);
                await _patcher.ApplyAsync(release, plan, _installDir, progress, _cts.Token);
            }

            // Independent post-write verification, off the UI thread (can be slow).
            ShowStatus("파일 확인 중...");
            // Every install or update is checked again after writing, including a run where no
            // download was needed. Any mismatch is raised as a security error, and only the first
            // mismatch is named in the message.
            var mismatches = await Task.Run(() => _patcher.VerifyInstall(release.Manifest, _installDir));
            if (mismatches.Count > 0)
                throw new PatchSecurityException("설치 후 확인에 실패한 파일: " + mismatches[0]);

            FinalizeInstall(release.Manifest);
            _plan = null;
            ShowReady($"업데이트 완료! 게임을 시작하세요.  ({release.Manifest.Version})");
        }
        catch (OperationCanceledException)
        {
            // After a cancel the folder may hold only part of the files, so the old plan no longer
            // matches the disk.
            _plan = null; // force a fresh plan next attempt
            ShowBlocked("다운로드를 취소했습니다.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _plan = null;
            LogLauncherError("배포된 릴리스 없음", ex);
            ShowBlocked(NoReleaseText);
        }
        catch (HttpRequestException ex)
        {
            _plan = null;
            LogLauncherError("설치/업데이트 실패(네트워크)", ex);
            ShowBlocked("다운로드 중 연결이 끊겼습니다. 인터넷 연결을 확인하고 다시 시도하세요.");
        }
        catch (Exception ex)
        {
            _plan = null;
            LogLauncherError("설치/업데이트 실패", ex);
            ShowBlocked("업데이트 중 오류가 발생했습니다.\n" + ex.Message);
        }
    }

    /// <summary>Installs the bootstrap launcher, the shortcuts and the Apps & Features
    /// entry for the current install.</summary>
    private void FinalizeInstall(ReleaseManifest remote)
    {
        // Sandbox runs must never install shortcuts or registration entries.
        if (Installer.SandboxDir is not null) return;
        var onLine = Installer.EnsureInstalled();
        Installer.CreateShortcuts(onLine, _installDir, remote.GameExe, Title, _desktopPref);
        AppRegistration.Register(_installDir, remote.Version, remote.GameExe, Title, onLine);
    }

    private void OnBrowse(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog { Description = "게임을 설치할 폴더 선택", UseDescriptionForTitle = true };
        if (Directory.Exists(_path.Text)) dlg.SelectedPath = _path.Text;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Trailing separators are trimmed so Path.GetFileName returns the last folder name and not
        // an empty string.
        var picked = dlg.SelectedPath.TrimEnd('\\', '/');
        // Picking an existing folder means install *into* it, not *as* it:
        // go one level deeper unless the pick is already our own folder.
        if (!string.Equals(Path.GetFileName(picked), Title, StringComparison.OrdinalIgnoreCase))
            picked = Path.Combine(picked, Title);
        _path.Text = picked;
    }

    private void OnProgress(PatchProgress p)
    {
        // The percentage is capped at 100 and is 0 when the total is unknown (0). For example, 512
        // MB done of 2 GB gives 25.
        var pct = p.TotalBytes > 0 ? (int)Math.Min(100, p.DoneBytes * 100 / p.TotalBytes) : 0;
        _bar.Value = pct / 100d;
        var rate = p.BytesPerSec > 0 ? $"  ·  {Human((long)p.BytesPerSec)}/s" : "";
        _detail.Text = $"{Human(p.DoneBytes)} / {Human(p.TotalBytes)}  ({pct}%){rate}\n({p.FileIndex}/{p.FileCount})  {ShortName(p.CurrentFile)}";
    }

    // Launch: verify everything once more (the files could have changed since
    // install), check the exe's Authenticode signature, then start the game.
    private async void OnPlay(object? sender, EventArgs e)
    {
        // Without a fetched release there is no manifest to check against, so the update check
        // runs again instead of launching the game.
        if (_remote is null) { await CheckUpdatesAsync(); return; }
        _play.Enabled = false;
        try
        {
            var m = _remote.Manifest;
            // The exe path is resolved from the manifest entry before the check runs, and the same
            // path is later used for the signature check and the launch.
            var exe = SafePath.Resolve(_installDir, m.GameExe);
            var mismatches = await Task.Run(() => _patcher.VerifyInstall(m, _installDir));
            if (mismatches.Count > 0)
            {
                LogLauncherError("실행 전 확인 실패", new Exception(string.Join(", ", mismatches)));
                _plan = null;
                // Showing an update size of 0 brings back the update button so the next click
                // rebuilds the plan and repairs the changed files.
                ShowUpdateAvailable(0);
                _status.Text = "게임 파일이 손상되었거나 변경되었습니다. [업데이트]를 눌러 복구하세요.";
                return;
            }
            Authenticode.Require(exe, "");
            // The game starts only after the file check and the Authenticode check pass; any
            // exception goes to the catch block and the game is not started.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = _installDir });
            Application.Exit();
        }
        catch (Exception ex)
        {
            LogLauncherError("게임 실행 실패", ex);
            MessageBox.Show(this, "게임 실행 실패:\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The play button is enabled again only on failure; on success the launcher exits.
            _play.Enabled = true;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the form cancels any running fetch, plan or download.
        _cts?.Cancel();
        base.OnFormClosing(e);
    }

    // Written by OnInstall into the folder it creates, so that a folder whose first install was
    // cancelled is still this launcher's own.
    private const string InstallMarker = ".yacha_install";

    private static bool IsManagedInstall(string dir) =>
        File.Exists(Path.Combine(dir, Patcher.InstalledReleaseName)) || File.Exists(Path.Combine(dir, InstallMarker));

    /// <summary>A fixed install may be created if the folder doesn't exist, we
    /// manage it, or it is empty (never use a random non-empty folder).</summary>
    private static bool IsUsableInstallDir(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        // A folder that already carries one of the release or install marker files is accepted
        // even when it holds files, so reinstalling into an earlier managed folder passes this
        // check.
        if (IsManagedInstall(dir)) return true;
        // An existing folder with no entries at all is the only other acceptable case; any file or
        // subfolder rejects it, so an unrelated folder is never taken over.
        return !Directory.EnumerateFileSystemEntries(dir).Any();
    }

    // ─────────────────────────── Helpers ───────────────────────────

    // Uninstall: stops the game, removes the managed install dir (managed installs
    // only), the shortcuts, the registration and the saved launcher state.
    public static void RunUninstall()
    {
        var dir = LauncherState.Load().InstallDir;
        if (MessageBox.Show($"{Title} 을(를) 제거하시겠습니까?\n\n설치 폴더: {dir ?? "(알 수 없음)"}\n\n이 폴더의 게임 파일이 모두 삭제됩니다.", $"{Title} 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        try
        {
            // Running game processes are killed first, because open files could make the recursive
            // delete fail; each kill waits at most 3 seconds and its errors are ignored.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("AssetOnline.exe")))
                try { p.Kill(); p.WaitForExit(3000); } catch { }
        }
        catch { }

        try
        {
            // The folder is deleted only when a marker file shows it is a managed install, so a
            // saved path that now points at some other folder is left alone.
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) && IsManagedInstall(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"일부 파일을 지우지 못했습니다(게임이 실행 중일 수 있음):\n{ex.Message}", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        Installer.RemoveShortcuts(Title);
        AppRegistration.Unregister();
        LauncherState.Delete();

        MessageBox.Show($"{Title} 제거가 완료되었습니다.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The launcher schedules its own deletion last, after the shortcuts, the registration and
        // the saved state are already gone.
        Installer.ScheduleSelfDelete();
    }

    private static string LauncherLogPath => Path.Combine(Installer.AppDir, "launcher.log");

    /// <summary>Appends one failure (with full exception, including inner) to the launcher log.
    /// Best-effort: never throws. Deletes the log when it grows large.</summary>
    private static void LogLauncherError(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Installer.AppDir);
            var fi = new FileInfo(LauncherLogPath);
            // Once the log is larger than 1 MiB (1,048,576 bytes) it is deleted, not trimmed, so
            // earlier entries are lost.
            if (fi.Exists && fi.Length > 1_048_576) fi.Delete();
            File.AppendAllText(
                LauncherLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    private static string Human(long n)
    {
        string[] u = { "B", "KB", "MB", "GB" };
        double d = n; int i = 0;
        // Each step divides by 1024 and stops at GB. For example, 1,572,864 becomes 1.5MB, and 5
        // TB shows as 5120.0GB.
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        return $"{d:0.0}{u[i]}";
    }

    /// <summary>
    /// Paths longer than 60 characters keep their last 57 characters after "..." so the result is
    /// exactly 60 characters.
    /// </summary>
    private static string ShortName(string rel) => rel.Length <= 60 ? rel : "..." + rel[^57..];
}
