/*
 * Manages one dedicated game server install for the active profile. It covers installs and updates
 * through SteamCMD, starting and stopping the server process, tailing its log and polling its
 * player count, world backups and restores, timed restarts, timed backups and crash recovery. Most
 * public operations go through RunAsync, whose single-slot semaphore lets one operation run at a
 * time while Busy is set and Changed is raised. TickAsync is the periodic driver: it detects the
 * process exiting, samples CPU and memory, then runs restart automation and, only when that did
 * nothing, the backup schedule. Pro status gates many operations; ActivateAsync sets it and
 * SignOut clears it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net;
using System.Text.Json.Nodes;

namespace BrireZa.Core;

/// <summary>
/// After DisposeAsync sets closing, RunAsync and SignOut throw ObjectDisposedException, and the
/// automation paths return without starting anything.
/// </summary>
public sealed class Runtime : IAsyncDisposable
{
    /// <summary>
    /// Returns an empty list when the config file does not exist, without creating it. Every group
    /// must have a name, while a missing password becomes empty and a missing kick/ban flag becomes
    /// false. Sorting puts entries whose Administrator is false first, and within each side a group
    /// named Friend (any case) comes first, because its negated comparison yields false and false
    /// sorts before true.
    /// </summary>
    public IReadOnlyList<ConnectionAccess> ConnectionAccesses()
    {
        if (!File.Exists(Config.FilePath))
            return [];
        var doc = Config.Load();
        ServerConfig.Validate(doc);
        // A missing or non-array userGroups gives no entries, and OfType skips any element that is
        // not an object.
        var groups = doc["userGroups"] as JsonArray ?? [];
        return groups.OfType<JsonObject>()
            .Select(group => new ConnectionAccess(
                group["name"]!.GetValue<string>(),
                group["password"]?.GetValue<string>() ?? "",
                group["canKickBan"]?.GetValue<bool>() ?? false))
            .OrderBy(group => group.Administrator)
            .ThenBy(group => !string.Equals(group.Name, "Friend", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Runs under the gate without waiting, so it throws if another operation is in progress. The
    /// three schedule fields are changed in memory first and put back if Store.Save throws, so a
    /// failed save leaves the profile as it was.
    /// </summary>
    public Task SaveBackupScheduleAsync(string time, bool enabled) => RunAsync("백업 예약 저장", _ =>
    {
        RequirePro();
        // The time is trimmed before validation, and the value returned by the rules is the one
        // stored.
        var normalized = BackupScheduleRules.ValidateTime(time.Trim());
        var previousTime = Profile.ScheduleTime;
        var previousAction = Profile.ScheduleAction;
        var previousEnabled = Profile.ScheduleEnabled;
        Profile.ScheduleTime = normalized;
        // The action is set to the backup action whatever it was before, so saving this schedule
        // replaces any other scheduled action.
        Profile.ScheduleAction = "백업";
        Profile.ScheduleEnabled = enabled;
        try { Store.Save(); }
        catch
        {
            Profile.ScheduleTime = previousTime;
            Profile.ScheduleAction = previousAction;
            Profile.ScheduleEnabled = previousEnabled;
            throw;
        }
        return Task.CompletedTask;
    });

    /// <summary>
    /// Callers must already hold the gate. It refuses when Pro is off or when any server process
    /// for this install runs, and the backup itself runs on a thread-pool thread. The notification
    /// is not awaited; NotifyAsync logs its own non-test failures, so a failed notification cannot
    /// fail the backup.
    /// </summary>
    private async Task CreateBackupInternalAsync(string kind, CancellationToken ct)
    {
        RequirePro();
        RequireStopped();
        var backup = await Task.Run(() => Backups.CreateAsync(Profile, kind, false, ct), ct);
        // Scheduled backups get their own log prefix; every other kind uses the plain completion
        // text.
        Log("INFO", (kind == "예약" ? "예약 백업 완료 · " : "백업 완료 · ") + Path.GetFileName(backup.Path));
        _ = NotifyAsync("월드 백업 완료");
    }

    /// <summary>
    /// Cheap checks run before taking the gate, and the due check is repeated inside because the
    /// profile or state can change while waiting. The key joins profile id and date key. Once
    /// lastBackupAttempt holds it, later ticks for the same profile and date return at once, so a
    /// failed or skipped backup is not retried that day by this instance.
    /// </summary>
    private async Task RunBackupScheduleAsync(DateTimeOffset now)
    {
        if (closing || !Pro || Busy || !BackupScheduleRules.IsDue(Profile, now)) return;
        var date = BackupScheduleRules.DateKey(now);
        var key = Profile.Id + "/" + date;
        if (lastBackupAttempt == key) return;
        try
        {
            await RunAsync("예약 백업 · " + Profile.ScheduleTime, async ct =>
            {
                RequirePro();
                ct.ThrowIfCancellationRequested();
                if (closing || !BackupScheduleRules.IsDue(Profile, now)) return;
                // The attempt is recorded and ScheduleLastRunDate persisted before checking
                // whether the server runs. A skipped backup therefore still counts as that date's
                // run.
                lastBackupAttempt = key;
                var previousDate = Profile.ScheduleLastRunDate;
                Profile.ScheduleLastRunDate = date;
                try { Store.Save(); }
                catch { Profile.ScheduleLastRunDate = previousDate; throw; }
                // Backups are only taken with the server stopped, so a running server turns the
                // due backup into a logged skip rather than an error.
                if (Running || ExternalRunning())
                {
                    Log("WARN", "예약 백업 건너뜀 · 서버가 실행 중입니다. 서버 중지 상태에서만 백업합니다.");
                    return;
                }
                await CreateBackupInternalAsync("예약", ct);
            });
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Log("ERROR", "예약 백업 실패 · " + ex.Message); }
    }

    public Store Store { get; }
    public Profile Profile => Store.Current;
    /// <summary>
    /// A new ServerConfig is built from the current profile on each access, so it follows profile
    /// switches and install folder changes.
    /// </summary>
    public ServerConfig Config => new(Profile);
    public BackupService Backups { get; } = new();
    public bool Pro { get; private set; }
    public bool Busy { get; private set; }
    /// <summary>
    /// True only while a process started by this instance exists and has not exited; servers
    /// started any other way are found by ExternalRunning.
    /// </summary>
    public bool Running => server is { HasExited: false };
    public bool Ready { get; private set; }
    public string State { get; private set; } = "서버 중지";
    public DateTimeOffset? Started { get; private set; }
    public double Cpu { get; private set; }
    public double MemoryGb { get; private set; }
    /// <summary>
    /// Reports 0 when the server is not running and null when the count is unknown, which the field
    /// stores as -1; -1 is set at each start and after three failed queries in a row.
    /// </summary>
    public int? ConnectedPlayers =>
        !Running ? 0 : Volatile.Read(ref connectedPlayers) is < 0 ? null : Volatile.Read(ref connectedPlayers);
    public DateTime? LastWrite { get; private set; }
    /// <summary>
    /// Returns a copy taken under the same lock Log uses, so callers can enumerate it while other
    /// threads keep logging.
    /// </summary>
    public IReadOnlyList<LogEntry> Logs { get { lock (logs) return [.. logs]; } }
    public event Action? Changed;
    public event Action<LogEntry>? Logged;

    /// <summary>
    /// Recent log entries, oldest first; Log trims it to 2000.
    /// </summary>
    private readonly Queue<LogEntry> logs = [];
    /// <summary>
    /// Single-slot gate that serializes every operation run through RunAsync, plus DisposeAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled during disposal; its token reaches every operation, HTTP request and monitor loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly HttpClient http;
    /// <summary>
    /// -1 means unknown. The player monitor writes it with Interlocked and readers use Volatile
    /// because the monitor runs on another thread.
    /// </summary>
    private int connectedPlayers = -1;
    /// <summary>
    /// Profile id plus date key of the last scheduled backup attempt; empty until the first
    /// attempt.
    /// </summary>
    private string lastBackupAttempt = "";
    private DateTimeOffset previousSample = DateTimeOffset.UtcNow;
    /// <summary>
    /// Non-empty user group passwords from the config, replaced in every log line by Log.
    /// </summary>
    private string[] sensitive = [];
    private readonly object authentication = new();
    /// <summary>
    /// Raised by every activation and by SignOut, so an older activation response that arrives late
    /// cannot turn Pro back on.
    /// </summary>
    private long activationAttempt;
    private readonly CrashRestartPolicy crashRestart = new();
    private readonly string stopHelper;

    /// <summary>
    /// The HttpClient and stop helper can be injected. The helper defaults to the current process's
    /// executable; with an empty path File.Exists is false and stopping a server throws
    /// IOException. Secrets load here so the first log lines are already masked.
    /// </summary>
    public Runtime(string? root = null, HttpClient? client = null, string? helper = null)
    {
        http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        stopHelper = helper ?? Environment.ProcessPath ?? "";
        Store = new Store(root);
        RefreshSecrets();
    }

    public bool Installed => File.Exists(Path.Combine(Profile.Install, "enshrouded_server.exe"));

    public void RequirePro()
    {
        if (!Pro)
            throw new InvalidOperationException("PRO 활성화가 필요합니다.");
    }

    /// <summary>
    /// Looks for processes with the server's process name whose executable path matches this
    /// profile's install, skipping the one this instance started, and disposes each Process object.
    /// When a matching-name process's module path cannot be read, it throws IOException instead of
    /// guessing, so RequireStopped and its callers refuse to proceed.
    /// </summary>
    public bool ExternalRunning()
    {
        foreach (var process in Process.GetProcessesByName("enshrouded_server"))
        {
            using (process)
            {
                if (server?.Id == process.Id) continue;
                try
                {
                    var owned = string.Equals(process.MainModule?.FileName, Path.Combine(Profile.Install, "enshrouded_server.exe"), StringComparison.OrdinalIgnoreCase);
                    if (owned) return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    throw new IOException("실행 중인 서버 경로를 확인할 수 없습니다.");
                }
            }
        }
        return false;
    }

    public void RequireStopped()
    {
        if (Running || ExternalRunning())
            throw new InvalidOperationException("서버를 먼저 종료하세요.");
    }

    /// <summary>
    /// The profile id is captured before waiting, so work queued with waitForIdle is refused if the
    /// active profile changed meanwhile. Without waitForIdle the gate is tried once with a zero
    /// timeout and a busy gate throws at once. The finally block clears Busy and releases the gate
    /// whether the work succeeds or fails. Errors are logged, then rethrown to the caller.
    /// </summary>
    public async Task RunAsync(string title, Func<CancellationToken, Task> work, bool waitForIdle = false)
    {
        ObjectDisposedException.ThrowIf(closing, this);
        var profileId = Profile.Id;
        if (waitForIdle)
            await gate.WaitAsync(lifetime.Token);
        else if (!await gate.WaitAsync(0, lifetime.Token))
            throw new InvalidOperationException("다른 작업을 진행 중입니다.");
        // Checked again after acquiring the gate because disposal or a profile switch may have
        // happened during the wait. The gate is released by hand here because the try/finally has
        // not started yet.
        if (closing || Profile.Id != profileId)
        {
            gate.Release();
            throw new InvalidOperationException("종료 중이거나 프로필이 변경되어 설정을 적용하지 못했습니다.");
        }
        Busy = true;
        Changed?.Invoke();
        try
        {
            Log("INFO", title);
            await work(lifetime.Token);
            // Runs only after successful work, because that work may have changed user group
            // passwords.
            RefreshSecrets();
        }
        catch (Exception ex)
        {
            Log("ERROR", ex.Message);
            throw;
        }
        finally
        {
            Busy = false;
            gate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Patches touching user groups or game settings, or any patch flagged pro, need Pro, and every
    /// save needs the server stopped. With waitForIdle the save queues behind the current operation
    /// instead of failing.
    /// </summary>
    public Task SaveAsync(JsonObject patch, bool pro = false, bool waitForIdle = false) => RunAsync("설정 저장", _ =>
    {
        if (pro || patch.ContainsKey("userGroups") || patch.ContainsKey("gameSettings"))
        {
            RequirePro();
        }
        RequireStopped();
        Config.SavePatch(patch, false);
        return Task.CompletedTask;
    }, waitForIdle);

    /// <summary>
    /// A manual start resets the crash-restart policy so earlier crash restarts do not count
    /// against it.
    /// </summary>
    public Task StartAsync() => RunAsync("서버 시작", async ct =>
    {
        crashRestart.Reset();
        await StartInternalAsync(ct);
    });
    /// <summary>
    /// Installs first when the executable is missing, and keeps State in step: installing, then
    /// cancelled or failed on error, then stopped on success.
    /// </summary>
    public Task StartWithInstallAsync() => RunAsync("서버 시작", async ct =>
    {
        RequireStopped();
        crashRestart.Reset();
        if (!Installed)
        {
            State = "서버 설치 중";
            Changed?.Invoke();
            Log("INFO", "게임 엔진이 없어 설치를 진행합니다.");
            try { await InstallInternalAsync(ct); }
            catch (OperationCanceledException) { State = "서버 설치 취소"; throw; }
            catch { State = "서버 설치 실패"; throw; }
            State = "서버 중지";
        }
        // DisposeAsync can set closing while the install runs. The start is then skipped instead
        // of launching a server that disposal would have to stop again.
        if (closing)
        {
            Log("INFO", "구동기 종료 중 · 서버 자동 시작 생략");
            return;
        }
        ct.ThrowIfCancellationRequested();
        await StartInternalAsync(ct);
    });

    /// <summary>
    /// The caller must hold the gate. All preconditions are checked before any state changes:
    /// nothing running, a valid profile, an executable present and not a link, a valid config, and
    /// a query port (default 15637) not already bound by a UDP listener.
    /// </summary>
    private async Task StartInternalAsync(CancellationToken ct)
    {
        RequireStopped();
        ct.ThrowIfCancellationRequested();
        SafeFiles.ValidateProfile(Profile);
        if (!Installed) throw new FileNotFoundException("먼저 서버를 설치하거나 연결하세요.");
        SafeFiles.NoLinks(Path.Combine(Profile.Install, "enshrouded_server.exe"));
        var doc = Config.Load();
        ServerConfig.Validate(doc);
        if (IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(x =>
            x.Port == (doc["queryPort"]?.GetValue<int>() ?? 15637))) throw new IOException("조회 포트가 사용 중입니다.");
        // A missing config file is created from an empty patch, then the document is reloaded and
        // secrets refreshed from it.
        if (!File.Exists(Config.FilePath))
            Config.SavePatch(new JsonObject(), false);
        doc = Config.Load();
        RefreshSecrets();
        // Save and log directories are resolved with their defaults, refused if they are links,
        // and created if they do not exist.
        foreach (var key in new[] { "saveDirectory", "logDirectory" })
        {
            var path = Config.Resolve(doc, key, key == "saveDirectory" ? "./savegame" : "./logs");
            SafeFiles.NoLinks(path);
            Directory.CreateDirectory(path);
        }

        // The monitor loops of any earlier process are cancelled and awaited before new ones
        // start.
        await StopServerMonitoringAsync();
        var logDirectory = Config.Resolve(doc, "logDirectory", "./logs");
        var logReader = new ServerLogReader(logDirectory);
        var ip = IPAddress.Parse(doc["ip"]?.GetValue<string>() ?? "0.0.0.0");
        var queryEndpoint = new IPEndPoint(ip.Equals(IPAddress.Any)
            ? IPAddress.Loopback : ip,
            doc["queryPort"]?.GetValue<int>() ?? 15637);
        // Status resets before launch: player count unknown, not ready, and the CPU baseline
        // zeroed so the first tick measures from this start.
        Volatile.Write(ref connectedPlayers, -1);
        Ready = false;
        State = "서버 시작 중";
        Started = DateTimeOffset.UtcNow;
        stopping = false;
        previousCpu = TimeSpan.Zero;
        previousSample = DateTimeOffset.UtcNow;
        Process p;
        // On launch failure Started is cleared, so TickAsync does not treat the missing process as
        // a crash.
        try { p = ProcessTools.StartServer(Path.Combine(Profile.Install, "enshrouded_server.exe"), Profile.Install); }
        catch { Started = null; State = "서버 시작 실패"; throw; }
        // The previous Process object is disposed only after the new one has started.
        server?.Dispose();
        server = p;
        // Cleared so that an exit of this new process counts as a crash unless a stop is
        // requested.
        serverStopRequested = false;
        monitorCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var monitorToken = monitorCancel.Token;
        // Both loops get this Process as owner and stop once it exits; the log loop also drops
        // lines after server points to another process.
        monitor = Task.Run(() => Task.WhenAll(TailAsync(logReader, p, monitorToken),
            MonitorPlayersAsync(queryEndpoint, p, monitorToken)));
        Log("INFO", "서버 프로세스 시작 · PID " + p.Id);
        Changed?.Invoke();
    }

    /// <summary>
    /// A manual stop cancels any pending crash restart, so the planned exit is not undone.
    /// </summary>
    public Task StopAsync() => RunAsync("안전 종료", async ct =>
    {
        crashRestart.Cancel();
        await StopInternalAsync(ct);
    });
    /// <summary>
    /// serverStopRequested is set first, so the exit is logged as INFO and not queued as a crash
    /// even if later steps fail. When this instance has no running process, it only checks that no
    /// external server runs and throws if one does.
    /// </summary>
    private async Task StopInternalAsync(CancellationToken ct)
    {
        serverStopRequested = true;
        if (!Running) { RequireStopped(); return; }
        var p = server!;
        stopping = true;
        State = "안전 종료 중";
        Changed?.Invoke();
        try
        {
            // The helper is run with the process id and its start time in UTC ticks. It gets 10
            // seconds and must exit with code 0, or an IOException is thrown.
            if (!File.Exists(stopHelper)) throw new IOException("종료 도구를 찾을 수 없습니다.");
            using (var helperTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                helperTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                if (await ProcessTools.RunAsync(stopHelper,
                    ["--signal-stop", p.Id.ToString(), p.StartTime.ToUniversalTime().Ticks.ToString()],
                    AppContext.BaseDirectory, _ => { }, helperTimeout.Token) != 0)
                    throw new IOException("종료 신호를 보내지 못했습니다.");
            }
            // The server then gets 90 seconds to exit. Running out of time becomes a
            // TimeoutException, while cancellation of ct itself passes through as cancellation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new TimeoutException("종료 시간이 초과되었습니다. 서버를 확인하세요."); }
            // Monitoring stops and status clears only after the exit is confirmed. If a step fails
            // first, State keeps the stopping text and only stopping is reset.
            await StopServerMonitoringAsync();
            Ready = false;
            State = "서버 중지";
            Started = null;
            Log("INFO", "서버 종료 확인");
            _ = NotifyAsync("서버 종료");
        }
        finally
        {
            // Reset on every path, so TickAsync and the log loop go back to normal exit handling.
            stopping = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Stop and start happen within one gate hold, so no other operation can run between them; if
    /// the stop throws, the start is skipped.
    /// </summary>
    public Task RestartAsync() => RunAsync("서버 재시작", async ct =>
    {
        crashRestart.Reset();
        await StopInternalAsync(ct);
        await StartInternalAsync(ct);
    });

    public Task BackupAsync() => RunAsync("월드 백업", ct => CreateBackupInternalAsync("수동", ct));
    /// <summary>
    /// Same preconditions as a backup; the restore runs on a thread-pool thread.
    /// </summary>
    public Task RestoreAsync(string path) => RunAsync("월드 복원", async ct =>
    {
        RequirePro();
        RequireStopped();
        await Task.Run(() => Backups.RestoreAsync(Profile, path, false, ct), ct);
        Log("INFO", "월드 복원 완료 · 기존 원본 보관");
    });
    /// <summary>
    /// Deletes synchronously under the gate, with the same Pro and stopped-server checks.
    /// </summary>
    public Task DeleteBackupAsync(string path) => RunAsync("백업 삭제", ct =>
    {
        RequirePro();
        RequireStopped();
        Backups.Delete(Profile, path, ct);
        Log("INFO", "백업 삭제 완료 · " + Path.GetFileName(path));
        return Task.CompletedTask;
    });

    public Task InstallAsync() => RunAsync("서버 설치 · 업데이트", InstallInternalAsync);
    /// <summary>
    /// When an install exists and its save directory holds files, a protective backup is taken
    /// first. It calls Backups directly rather than CreateBackupInternalAsync, so it does not
    /// require Pro.
    /// </summary>
    private async Task InstallInternalAsync(CancellationToken ct)
    {
        RequireStopped();
        SafeFiles.ValidateProfile(Profile);
        if (Installed && SafeFiles.Files(Config.Resolve(Config.Load(), "saveDirectory", "./savegame")).Any())
        {
            await Backups.CreateAsync(Profile, "업데이트 전", false, ct);
            Log("INFO", "업데이트 전 보호 백업 완료");
        }
        // Counts every try, retries included, for the progress lines and the final failure
        // message.
        var attempts = 0;
        // Each try runs on the thread pool through InstallRetry, whose callback logs every failed
        // try before the next one.
        try { await Task.Run(() => InstallRetry.RunAsync(async _ =>
        {
            Log("INFO", $"서버 설치 시도 {++attempts}/4");
            // SteamCMD lives under the store root; both its folder and its executable are refused
            // if they are links.
            var steam = Path.Combine(Store.Root, "steamcmd");
            SafeFiles.NoLinks(steam);
            Directory.CreateDirectory(steam);
            var exe = Path.Combine(steam, "steamcmd.exe");
            SafeFiles.NoLinks(exe);
            // SteamCMD is downloaded and unpacked only when its executable is missing. The archive
            // is streamed to disk, each entry's target path goes through SafeFiles.Child, and
            // names ending in '/' become folders.
            if (!File.Exists(exe))
            {
                var zip = Path.Combine(steam, "steamcmd.zip");
                using (var response = await http.GetAsync("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip",
                    HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    await using (var output = File.Create(zip))
                    await using (var input = await response.Content.ReadAsStreamAsync(ct))
                        await input.CopyToAsync(output, ct);
                }
                using var archive = ZipFile.OpenRead(zip);
                foreach (var entry in archive.Entries)
                {
                    var target = SafeFiles.Child(steam, entry.FullName);
                    if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, true); }
                }
            }
            Directory.CreateDirectory(Profile.Install);
            var initialization = new SteamInstallResult();
            // A first run with only +quit lets SteamCMD initialize; EnsureSuccess then judges the
            // exit code together with the observed output.
            var result = await ProcessTools.RunAsync(exe, ["+quit"], steam,
                line => { initialization.Observe(line); Log("STEAM", line); }, ct);
            initialization.EnsureSuccess(result, true, "SteamCMD 초기화 실패 · Steam 로그를 확인하세요.");

            var installation = new SteamInstallResult();
            // The real install logs in anonymously, installs into the profile folder with
            // validation, and passes the current Installed state to EnsureSuccess alongside the
            // output.
            result = await ProcessTools.RunAsync(exe, ["+@ShutdownOnFailedCommand", "1", "+@NoPromptForPassword", "1", "+force_install_dir", Profile.Install,
                "+login", "anonymous", "+app_update", "2278520", "validate", "+quit"], steam,
                line => { installation.Observe(line); Log("STEAM", line); }, ct);
            installation.EnsureSuccess(result, Installed, "설치 실패 · Steam 로그를 확인하세요.");
        }, (attempt, ex) => Log("WARN",
            $"설치 · 업데이트 실패: {ex.Message} · 3초 후 재시도 {attempt}/{InstallRetry.MaxRetries}"), ct), ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log("INFO", "설치 · 업데이트 취소");
            throw;
        }
        catch (Exception ex)
        {
            // The final failure message reports how many tries were made before it rethrows.
            Log("ERROR", $"설치 · 업데이트 최종 실패 · {attempts}회 시도 · {ex.Message}");
            throw;
        }
        // After success a missing config file is created, then firewall setup runs, and its usual
        // failures are only logged.
        if (!File.Exists(Config.FilePath)) Config.SavePatch(new JsonObject(), false);
        Log("INFO", "서버 설치 완료");
        await ConfigureFirewallAfterInstallAsync(ct);
    }

    /// <summary>
    /// Points the profile at an existing server folder that must already contain the executable.
    /// The install path changes in memory first so the checks see the new folder, and it is
    /// restored if any check or the save throws.
    /// </summary>
    public Task ConnectAsync(string directory) => RunAsync("기존 서버 폴더 재사용", _ =>
    {
        RequireStopped();
        var full = Path.GetFullPath(directory);
        SafeFiles.NoLinks(full);
        if (!File.Exists(Path.Combine(full, "enshrouded_server.exe")))
            throw new FileNotFoundException("enshrouded_server.exe가 있는 폴더를 선택하세요.");
        var old = Profile.Install;
        Profile.Install = full;
        try
        {
            // Checked again because ExternalRunning now compares process paths against the new
            // install folder.
            RequireStopped();
            SafeFiles.ValidateProfile(Profile);
            if (File.Exists(Config.FilePath))
                ServerConfig.Validate(
                    Config.Load());
            Store.Save();
        }
        catch
        {
            Profile.Install = old;
            throw;
        }
        return Task.CompletedTask;
    }, false);

    /// <summary>
    /// Unlike ConnectAsync, the folder need not contain a server yet, but it must be a fully
    /// qualified path that is not an existing file. After the save, secrets, readiness, state and
    /// last write time are reset for the new folder.
    /// </summary>
    public Task ChangeInstallDirectoryAsync(string directory) => RunAsync("설치 폴더 변경", _ =>
    {
        RequireStopped();
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory.Trim()))
            throw new InvalidDataException("설치 폴더의 전체 경로를 입력하세요.");
        var full = Path.GetFullPath(directory.Trim());
        SafeFiles.NoLinks(full);
        if (File.Exists(full)) throw new InvalidDataException("파일이 아닌 폴더를 선택하세요.");
        var old = Profile.Install;
        Profile.Install = full;
        try
        {
            RequireStopped();
            SafeFiles.ValidateProfile(Profile);
            if (File.Exists(Config.FilePath))
                ServerConfig.Validate(
                    Config.Load());
            Store.Save();
            RefreshSecrets();
            Ready = false;
            State = "서버 중지";
            LastWrite = null;
        }
        catch
        {
            Profile.Install = old;
            throw;
        }
        return Task.CompletedTask;
    }, false);

    /// <summary>
    /// Pro is cleared and a new attempt number taken under the lock first, so even an empty key or
    /// a failed request leaves Pro off. Success needs both a success status and ok:true in the JSON
    /// body. The number is compared again before Pro is set, so a newer activation or a SignOut
    /// during the request makes this one throw.
    /// </summary>
    public async Task ActivateAsync(string key)
    {
        long attempt;
        lock (authentication)
        {
            attempt = ++activationAttempt;
            Pro = false;
        }
        Changed?.Invoke();
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("활성화 키를 입력하세요.");
        using var response = await http.PostAsJsonAsync("https://api.license.example/api/pro/activate", new { key = key.Trim() }, lifetime.Token);
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(lifetime.Token));
        if (!response.IsSuccessStatusCode || body?["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException("PRO 인증에 실패했습니다.");
        lock (authentication)
        {
            if (attempt != activationAttempt)
                throw new InvalidOperationException("인증 요청이 만료되었습니다. 다시 활성화해 주세요.");
            Pro = true;
        }
        Log("INFO", "PRO 활성화 완료");
        Changed?.Invoke();
    }

    /// <summary>
    /// Refused while Busy. Raising the attempt number invalidates any activation still in flight,
    /// and pending crash restarts are cancelled.
    /// </summary>
    public void SignOut()
    {
        ObjectDisposedException.ThrowIf(closing, this);
        if (Busy)
            throw new InvalidOperationException("진행 중인 작업이 끝난 뒤 로그아웃해 주세요.");
        lock (authentication)
        {
            activationAttempt++;
            Pro = false;
        }
        crashRestart.Cancel();
        Log("INFO", "PRO 로그아웃");
        Changed?.Invoke();
    }

    /// <summary>
    /// Any load failure empties the list instead of throwing, so construction and operations go on
    /// with an unreadable config.
    /// </summary>
    private void RefreshSecrets()
    {
        try
        {
            var doc = Config.Load();
            sensitive = [.. (doc["userGroups"] as JsonArray ?? []).Select(x => x?["password"]?.GetValue<string>() ?? "").Where(x => x.Length > 0)];
        }
        catch { sensitive = []; }
    }

    /// <summary>
    /// Each stored password is replaced by ordinal match, and any Discord webhook URL, including
    /// canary and ptb hosts, is masked before the entry is kept. Entries beyond 2000 are dropped
    /// oldest first. Logged fires outside the lock on the caller's thread, which may be a monitor
    /// thread.
    /// </summary>
    public void Log(string level, string text)
    {
        foreach (var secret in sensitive)
            text = text.Replace(secret, "[숨김]", StringComparison.Ordinal);
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"https://(?:canary\.|ptb\.)?discord(?:app)?\.com/api/webhooks/\S+",
            "[Webhook 숨김]",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var entry = new LogEntry(DateTimeOffset.Now, level, text);
        lock (logs)
        {
            logs.Enqueue(entry);
            while (logs.Count > 2000) logs.Dequeue();
        }
        Logged?.Invoke(entry);
    }

    /// <summary>
    /// Polls the log reader every 400 ms until cancelled or the owner exits, doing one last read
    /// after the exit. Readiness is set once per start, from the first host-online line seen while
    /// no stop is under way and the process is alive. Lines containing "error" in any case are
    /// logged as WARN, all others as SERVER. Any failure other than cancellation ends the loop with
    /// one ERROR entry.
    /// </summary>
    private async Task TailAsync(ServerLogReader reader, Process owner, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await reader.ReadAvailableAsync(line =>
                {
                    // Ignores lines once server refers to a newer process, so an old loop cannot
                    // set readiness for a new start.
                    if (!ReferenceEquals(server, owner)) return;
                    if (!Ready && !stopping && !serverStopRequested && !owner.HasExited && (line.Contains("'HostOnline' (up)") || line.Contains("current='Host_Online'")))
                    {
                        Ready = true; State = "접속 준비 완료"; Changed?.Invoke();
                        _ = NotifyAsync("서버 접속 준비 완료");
                    }
                    Log(line.Contains("error", StringComparison.OrdinalIgnoreCase) ? "WARN" : "SERVER", line);
                }, ct);
                if (owner.HasExited) break;
                await Task.Delay(400, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log("ERROR", "로그 수집: " + ex.Message); }
    }

    /// <summary>
    /// Queries the player count once a second. A reading resets the failure count; a null result is
    /// ignored until the third in a row, which publishes -1. Changed fires only when the stored
    /// value changes. For readings 4, null, null, null the stored value goes 4, 4, 4, then -1.
    /// </summary>
    private async Task MonitorPlayersAsync(IPEndPoint endpoint, Process owner, CancellationToken ct)
    {
        var failures = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct) && !owner.HasExited)
            {
                var count = await ServerPlayerQuery.ReadCountAsync(endpoint, ct);
                // Checked after the await because the query may finish after cancellation or exit,
                // and its result must not overwrite the -1 that the next start writes.
                if (ct.IsCancellationRequested || owner.HasExited) return;
                if (count != null) failures = 0;
                else if (++failures < 3) continue;
                var value = count ?? -1;
                if (Interlocked.Exchange(ref connectedPlayers, value) != value)
                    Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Does nothing when no monitor exists. Both loops handle their own cancellation, so awaiting
    /// the monitor after Cancel completes normally.
    /// </summary>
    private async Task StopServerMonitoringAsync()
    {
        if (monitorCancel == null) return;
        monitorCancel.Cancel();
        if (monitor != null) await monitor;
        monitorCancel.Dispose();
        monitorCancel = null;
        monitor = null;
    }

    /// <summary>
    /// Meant to be called periodically; automationTime lets a caller supply the time used for
    /// schedule checks.
    /// </summary>
    public async Task TickAsync(DateTimeOffset? automationTime = null)
    {
        if (closing)
            return;
        // An exit is handled once, because Started is cleared here and later ticks skip this
        // block. While a stop is in progress the exit is left to StopInternalAsync. An exit nobody
        // requested is logged as ERROR and queued for a crash restart.
        if (server is { HasExited: true } && Started != null)
        {
            if (!stopping)
            {
                Ready = false;
                Started = null;
                State = "서버 종료";
                Log(serverStopRequested ? "INFO" : "ERROR",
                    "서버 종료 · 코드 " + server.ExitCode);
                if (!serverStopRequested) QueueCrashRestart(DateTimeOffset.UtcNow);
            }
        }
        if (Running)
        {
            try
            {
                server!.Refresh();
                var now = DateTimeOffset.UtcNow;
                var cpu = server.TotalProcessorTime;
                // CPU percent is process CPU time since the last sample, divided by elapsed wall
                // time and core count; 2,000 ms of CPU over 1,000 ms on 4 cores gives 50. The
                // result is clamped to 0–100.
                Cpu = Math.Clamp((cpu - previousCpu).TotalMilliseconds / (now - previousSample).TotalMilliseconds / Environment.ProcessorCount * 100, 0, 100);
                previousCpu = cpu;
                previousSample = now;
                // Working set in bytes converted to gibibytes.
                MemoryGb = server.WorkingSet64 / 1024.0 / 1024 / 1024;
                // The newest modification time among the save directory's files, or null when it
                // has none.
                var times = SafeFiles.Files(Config.Resolve(Config.Load(), "saveDirectory", "./savegame")).Select(File.GetLastWriteTime).ToArray();
                LastWrite = times.Length == 0 ? null : times.Max();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        else { Cpu = 0; MemoryGb = 0; }
        var tickTime = automationTime ?? DateTimeOffset.UtcNow;
        // The backup schedule runs only when restart automation reports it did nothing, so a
        // restart and a backup are not both started on one tick.
        if (!await RunRestartAutomationAsync(tickTime))
        {
            await RunBackupScheduleAsync(tickTime);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Automatic notifications return quietly without Pro or with notifications off, while a test
    /// send requires Pro and throws. The stored webhook is unprotected and must be an https URL on
    /// discord.com under /api/webhooks/. Automatic failures log only the exception type name, so
    /// exception messages never reach the log.
    /// </summary>
    public async Task NotifyAsync(string text, bool test = false)
    {
        if (!test && (!Pro || !Profile.Notify))
            return;
        try
        {
            RequirePro();
            if (!test && !Profile.Notify) return;
            if (!Uri.TryCreate(Secrets.Unprotect(Profile.WebhookProtected), UriKind.Absolute, out var uri) ||
                uri.Scheme != "https" || uri.Host != "discord.com" || !uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.Ordinal))
                throw new InvalidOperationException("Discord Webhook 주소를 확인하세요.");
            using var response = await http.PostAsJsonAsync(uri, new { content = "BrireZa · " + text }, lifetime.Token);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // 수동 테스트는 사용자가 오류를 직접 확인할 수 있는 유일한 곳이다.
            // 자동 알림 실패는 서버 상태 변경을 막지 않도록 로그에만 남긴다.
            if (test) throw;
            Log("WARN", "알림 전송 실패 · " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The active id is switched in memory, then RequireStopped runs again because Profile now
    /// refers to the new profile, whose install may have a server running. Any failure restores the
    /// previous id; on success the crash policy and status are reset.
    /// </summary>
    public Task ChangeProfileAsync(Guid id) => RunAsync("프로필 전환", _ =>
    {
        RequirePro();
        RequireStopped();
        var previous = Store.Settings.Active;
        Store.Settings.Active = id;
        try
        {
            RequireStopped();
            Store.Save();
        }
        catch
        {
            Store.Settings.Active = previous;
            throw;
        }
        crashRestart.Reset();
        Ready = false; State = "서버 중지"; LastWrite = null;
        return Task.CompletedTask;
    });
    /// <summary>
    /// The new profile is added and made active in a single save, then crash-restart history is
    /// reset.
    /// </summary>
    public Task AddProfileAsync(string label) => RunAsync("프로필 추가", _ =>
    {
        RequirePro(); RequireStopped();
        if (string.IsNullOrWhiteSpace(label)) throw new InvalidOperationException("프로필 이름을 입력하세요.");
        var profile = Store.NewProfile(label);
        Store.Settings.Profiles.Add(profile);
        Store.Settings.Active = profile.Id;
        Store.Save();
        crashRestart.Reset();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Set when disposal begins and checked by operations and automation so nothing new starts
    /// during shutdown.
    /// </summary>
    private bool closing;
    private bool disposed;
    /// <summary>
    /// True from a stop request until the next start; decides whether a process exit counts as a
    /// crash.
    /// </summary>
    private bool serverStopRequested;
    /// <summary>
    /// Waits for the gate without a token, so any running operation finishes first. A running
    /// server is stopped without cancellation before the lifetime token is cancelled, so the stop
    /// is not cut short. If a step throws, closing is cleared and disposed stays false, leaving the
    /// instance usable and disposal retryable.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        closing = true;
        crashRestart.Cancel();
        await gate.WaitAsync();
        try
        {
            // Checked again because another DisposeAsync call may have finished while this one
            // waited for the gate.
            if (disposed) return;
            if (Running)
                await StopInternalAsync(CancellationToken.None);
            lifetime.Cancel();
            await StopServerMonitoringAsync();
            server?.Dispose();
            server = null;
            http.Dispose();
            lifetime.Dispose();
            disposed = true;
        }
        catch
        {
            closing = false;
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Process started by this instance, replaced on each start and disposed on replacement or
    /// disposal.
    /// </summary>
    private Process? server;
    /// <summary>
    /// True only while StopInternalAsync waits for the exit; TickAsync and the log loop use it to
    /// ignore that expected exit.
    /// </summary>
    private bool stopping;
    private CancellationTokenSource? monitorCancel;
    private Task? monitor;
    /// <summary>
    /// CPU time at the last sample, zeroed at each start.
    /// </summary>
    private TimeSpan previousCpu;

    public Task AllowFirewallAsync() => RunAsync("Windows 방화벽 허용", ConfigureFirewallAsync);

    /// <summary>
    /// Requests an inbound UDP rule for the configured query port and the server executable,
    /// passing the stop helper path and profile id. A Win32 error with native code 1223 is rethrown
    /// as OperationCanceledException carrying the caller's token.
    /// </summary>
    private async Task ConfigureFirewallAsync(CancellationToken ct)
    {
        if (!Installed)
            throw new InvalidOperationException("서버를 먼저 설치하세요.");
        var doc = Config.Load();
        ServerConfig.Validate(doc);
        var port = doc["queryPort"]?.GetValue<int>() ?? 15637;
        Log("INFO", $"Windows 방화벽 · UDP {port} 인바운드 허용을 요청합니다. 관리자 승인창을 확인하세요.");
        try
        {
            await Firewall.RequestAsync(stopHelper, Profile.Id,
                Path.Combine(Profile.Install, "enshrouded_server.exe"), port, ct);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new OperationCanceledException("Windows 방화벽 관리자 승인을 취소했습니다.", ex, ct);
        }
        Log("INFO", $"Windows 방화벽 허용 완료 · UDP {port} · 개인/공용 네트워크");
    }

    /// <summary>
    /// Firewall failures after an install become warnings, so a finished install is not reported as
    /// failed. Cancellation of ct itself, and exception types not listed, still propagate.
    /// </summary>
    private async Task ConfigureFirewallAfterInstallAsync(CancellationToken ct)
    {
        try { await ConfigureFirewallAsync(ct); }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        { Log("WARN", ex.Message + " 서버 설치는 완료되었습니다. 콘솔 · 진단의 ‘방화벽 허용’ 버튼으로 다시 진행할 수 있습니다."); }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or InvalidOperationException)
        { Log("WARN", "서버 설치 완료 · Windows 방화벽 미적용: " + ex.Message + " 콘솔 · 진단의 ‘방화벽 허용’ 버튼으로 다시 진행하세요."); }
    }

    /// <summary>
    /// Waits for the gate instead of failing when busy. Times are trimmed and validated as a set.
    /// Each new slot keeps the LastRunDate of the first old slot with the same time, so re-saving
    /// does not make a slot that already ran fire again. The old list object is left untouched, so
    /// restoring its reference undoes a failed save.
    /// </summary>
    public Task SaveRestartOptionsAsync(IEnumerable<RestartSchedule> schedules, bool autoRestartOnCrash) => RunAsync("자동재시작 설정 저장", _ =>
    {
        RequirePro();
        var normalized = schedules
            .Select(x => new RestartSchedule { Enabled = x.Enabled, Time = x.Time.Trim() })
            .ToList();
        RestartScheduleRules.Validate(normalized);
        var previous = Profile.RestartSchedules;
        var previousCrashRestart = Profile.AutoRestartOnCrash;
        foreach (var slot in normalized)
            slot.LastRunDate = previous.FirstOrDefault(x => x.Time == slot.Time)?.LastRunDate ?? "";
        Profile.RestartSchedules = normalized;
        Profile.AutoRestartOnCrash = autoRestartOnCrash;
        try { Store.Save(); }
        catch
        {
            Profile.RestartSchedules = previous;
            Profile.AutoRestartOnCrash = previousCrashRestart;
            throw;
        }
        // Turning crash restart off also drops any restart already queued.
        if (!autoRestartOnCrash)
            crashRestart.Cancel();
        return Task.CompletedTask;
    }, true);

    /// <summary>
    /// Does nothing during shutdown, without Pro, or with crash restart off. Queue's result picks
    /// the warning: a queued restart, or a refusal once the policy's limit is reached.
    /// </summary>
    private void QueueCrashRestart(DateTimeOffset now)
    {
        if (closing || !Pro || !Profile.AutoRestartOnCrash)
            return;
        var queued = crashRestart.Queue(now);
        Log("WARN", queued
            ? "비정상 종료 감지 · 30초 후 서버를 자동 재시작합니다."
            : "자동 복구 중지 · 최근 15분 동안 재시작을 3회 시도했습니다. 서버 상태를 확인하세요.");
    }

    /// <summary>
    /// Returns true when it acted or tried to, which makes TickAsync skip the backup schedule for
    /// this tick. Without Pro or while closing it drops any pending crash restart. Scheduled
    /// restarts are judged in Korea Standard Time, and only the first three slots count.
    /// </summary>
    private async Task<bool> RunRestartAutomationAsync(DateTimeOffset now)
    {
        if (closing || !Pro)
        {
            crashRestart.Cancel();
            return false;
        }
        if (!Profile.AutoRestartOnCrash)
            crashRestart.Cancel();
        if (Busy)
            return false;
        var korea = TimeZoneInfo.ConvertTime(now,
            TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time"));
        var schedules = Profile.RestartSchedules.Take(3)
            .Where(s => RestartScheduleRules.IsDue(s, korea)).ToArray();
        if (schedules.Length != 0)
        {
            // Every due slot gets today's date and is saved before any restart. If the save fails
            // the stamps are undone, the error is logged and true is returned, so nothing else
            // runs this tick.
            var previous = schedules.Select(x => x.LastRunDate).ToArray();
            for (var i = 0; i < schedules.Length; i++)
                schedules[i].LastRunDate = korea.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            try { Store.Save(); }
            catch (Exception saveException)
            {
                for (var i = 0; i < schedules.Length; i++) schedules[i].LastRunDate = previous[i];
                Log("ERROR", "재시작 예약 실행 기록 저장 실패 · " + saveException.Message);
                return true;
            }
            // With the server stopped the restart is skipped but the slots stay stamped; control
            // falls through to the crash-restart check.
            if (!Running)
            {
                Log("INFO", "예약 재시작 건너뜀 · 서버가 중지되어 있습니다.");
            }
            else
            {
            try
            {
                // One restart serves all due slots, and only the first slot's time goes in the
                // title. Inside the gate the checks repeat, because the server may have stopped or
                // shutdown may have begun while waiting.
                await RunAsync("예약 서버 재시작 · " + schedules[0].Time, async ct =>
                {
                    RequirePro();
                    if (closing || !Running)
                        return;
                    crashRestart.Cancel();
                    await StopInternalAsync(ct);
                    if (!closing)
                        await StartInternalAsync(ct);
                });
            }
            catch (Exception ex) { Log("ERROR", "예약 재시작 실패 · " + ex.Message); }
            return true;
            }
        }
        // A crash restart runs only with no server running and when the policy's TryBegin accepts
        // this time; otherwise the result tells whether any schedule was due.
        if (closing || !Pro || !Profile.AutoRestartOnCrash || Running || !crashRestart.TryBegin(now))
            return schedules.Length != 0;
        try
        {
            await RunAsync("비정상 종료 자동 복구", async ct =>
            {
                RequirePro();
                if (closing || !Profile.AutoRestartOnCrash || Running)
                    return;
                await StartInternalAsync(ct);
            });
        }
        catch (Exception ex)
        {
            // A failed recovery is queued again, so the policy's own limit decides whether another
            // attempt follows.
            Log("ERROR", "자동 복구 실패 · " + ex.Message);
            QueueCrashRestart(now);
        }
        return true;
    }
}
