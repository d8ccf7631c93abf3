/*
 * Unit tests for the standalone rules: profile storage, backup and restart schedules in Korean
 * time, crash restart limits, log following, child process runs, path checks, install retries, the
 * autosave queue and update comparison. Each test builds its object directly, with a TempFolder
 * where files are needed and no Runtime.
 */
using System.Text.Json;
using BrireZa.Core;

namespace BrireZa.Tests;

public class RulesTests
{
    private static readonly TimeZoneInfo Korea = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");

    [Fact]
    public void StoreCreatesOneProfileAndSwitchesOffAScheduleThatIsNotABackup()
    {
        using var temp = new TempFolder();
        var store = new Store(temp.Root);
        // Constructing the Store has already written launcher.json with exactly one profile, the
        // current one.
        var saved = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(temp["launcher.json"]), Store.Json)!;
        Assert.Equal(store.Current.Id, Assert.Single(saved.Profiles).Id);

        store.Current.ScheduleAction = "재시작";
        store.Current.ScheduleEnabled = true;
        store.Save();
        // A fresh Store reads the file back. A saved schedule whose action is not the backup
        // action comes back switched off, with its action reset.
        var reloaded = new Store(temp.Root).Current;
        Assert.False(reloaded.ScheduleEnabled);
        Assert.Equal("백업", reloaded.ScheduleAction);
    }

    [Fact]
    public void RestartScheduleIsDueOnceADayInKoreanTimeAndRefusesBadOrRepeatedTimes()
    {
        // Korean time is nine hours ahead of UTC, so 19:00 UTC is 04:00 on the following Korean
        // day. The slot is due, and its run date key is the Korean date, not the UTC one.
        var korea = TimeZoneInfo.ConvertTime(new DateTimeOffset(2026, 12, 13, 19, 0, 0, TimeSpan.Zero), Korea);
        var slot = new RestartSchedule { Enabled = true, Time = "04:00" };
        Assert.True(RestartScheduleRules.IsDue(slot, korea));
        slot.LastRunDate = "2026-12-14";
        Assert.False(RestartScheduleRules.IsDue(slot, korea));

        // HH needs two digits, so 4:00 fails; the same time given twice fails too.
        Assert.Throws<InvalidDataException>(() => RestartScheduleRules.Validate([new RestartSchedule { Time = "4:00" }]));
        Assert.Throws<InvalidDataException>(() => RestartScheduleRules.Validate(
            [new RestartSchedule { Time = "04:00" }, new RestartSchedule { Time = "04:00" }]));
    }

    [Fact]
    public void CrashRestartIsDueAfterThirtySecondsAndStopsAfterThreeInFifteenMinutes()
    {
        var policy = new CrashRestartPolicy();
        var now = DateTimeOffset.UtcNow;
        Assert.True(policy.Queue(now));
        Assert.False(policy.TryBegin(now.AddSeconds(29)));
        Assert.True(policy.TryBegin(now.AddSeconds(30)));
        Assert.False(policy.TryBegin(now.AddSeconds(31)));
        for (var i = 1; i < 3; i++)
        {
            Assert.True(policy.Queue(now.AddMinutes(i)));
            Assert.True(policy.TryBegin(now.AddMinutes(i).AddSeconds(30)));
        }
        // Trace: restarts began at 0:30, 1:30 and 2:30. At 5:00 all three fall within 15 minutes,
        // so Queue refuses and leaves nothing due at 6:00. At 16:00 the 0:30 entry is 15:30 old
        // and is dropped, which leaves two, so the queue is accepted.
        Assert.False(policy.Queue(now.AddMinutes(5)));
        Assert.False(policy.TryBegin(now.AddMinutes(6)));
        Assert.True(policy.Queue(now.AddMinutes(16)));
    }

    [Fact]
    public async Task LogReaderSkipsOldLinesReadsNewOnesAndRereadsAShrunkFile()
    {
        using var temp = new TempFolder();
        var log = temp["server.log"];
        // This line exists before the reader is built, so it is skipped. The later text part has
        // no newline yet and is held back.
        File.WriteAllText(log, "'HostOnline' (up)\n");
        var reader = new ServerLogReader(temp.Root);
        var lines = new List<string>();
        File.AppendAllText(log, "first\nsecond\npart");
        await reader.ReadAvailableAsync(lines.Add, default);
        Assert.Equal(["first", "second"], lines);

        lines.Clear();
        // The rewritten file is 6 bytes, shorter than the 31 already consumed, so the reader
        // starts it again at 0.
        File.WriteAllText(log, "again\n");
        await reader.ReadAvailableAsync(lines.Add, default);
        Assert.Equal(["again"], lines);
    }

    [Fact]
    public async Task RunAsyncHandsOnBothStreamsReturnsTheExitCodeAndKillsOnCancel()
    {
        var lines = new List<string>();
        // The two streams are handed on from separate threads, hence the lock and the sorted
        // comparison, since their order is not fixed.
        var code = await ProcessTools.RunAsync("sh", ["-c", "echo out; echo err >&2; exit 3"], Path.GetTempPath(), line => { lock (lines) lines.Add(line); }, default);
        Assert.Equal(3, code);
        Assert.Equal(["err", "out"], lines.Order());

        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;
        // Cancelled after 300 ms, the call must end well within 10 seconds despite the 30 second
        // sleep. ThrowsAny also accepts the derived TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessTools.RunAsync("sleep", ["30"], Path.GetTempPath(), _ => { }, cancel.Token));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void BackupScheduleIsDueAtKoreanTimeOncePerKoreanDay()
    {
        // Unlike RestartScheduleRules, IsDue here takes UTC time: 19:00 UTC matches 04:00 Korean
        // time and 19:01 does not. DateKey gives the Korean date, one day after the UTC date.
        var now = new DateTimeOffset(2026, 12, 13, 19, 0, 0, TimeSpan.Zero);
        var profile = new Profile { ScheduleEnabled = true, ScheduleTime = "04:00" };
        Assert.True(BackupScheduleRules.IsDue(profile, now));
        Assert.False(BackupScheduleRules.IsDue(profile, now.AddMinutes(1)));
        profile.ScheduleLastRunDate = BackupScheduleRules.DateKey(now);
        Assert.Equal("2026-12-14", profile.ScheduleLastRunDate);
        Assert.False(BackupScheduleRules.IsDue(profile, now));

        Assert.Equal("07:05", BackupScheduleRules.ValidateTime("07:05"));
        Assert.Throws<InvalidDataException>(() => BackupScheduleRules.ValidateTime("25:00"));
    }

    [Fact]
    public void ChildRefusesEscapingPathsAndOverlapSeesNestingBothWays()
    {
        using var temp = new TempFolder();
        // Parent steps, a rooted path and a colon are all refused. Overlap is true for nesting
        // either way, but false for world2 beside world, so it is not a plain text prefix test.
        foreach (var bad in new[] { "../x", "a/../../x", "/etc/passwd", "a:b" })
            Assert.Throws<InvalidDataException>(() => SafeFiles.Child(temp.Root, bad));
        Assert.Equal(temp["a/b"], SafeFiles.Child(temp.Root, "a/b"));

        Assert.True(SafeFiles.Overlap(temp["world"], temp["world/backups"]));
        Assert.True(SafeFiles.Overlap(temp["world/backups"], temp["world"]));
        Assert.False(SafeFiles.Overlap(temp["world"], temp["world2"]));
    }

    [Fact]
    public async Task InstallRetriesATransientFailureThreeTimesAndAPermanentOneNever()
    {
        var attempts = 0;
        // A zero delay keeps the retries instant. An IOException gives four attempts: the first
        // plus three retries.
        await Assert.ThrowsAsync<IOException>(() => InstallRetry.RunAsync(
            _ => { attempts++; throw new IOException("network"); }, (_, _) => { }, default, TimeSpan.Zero));
        Assert.Equal(4, attempts);

        attempts = 0;
        await Assert.ThrowsAsync<SteamInstallException>(() => InstallRetry.RunAsync(
            _ => { attempts++; throw new SteamInstallException("disk", false); }, (_, _) => { }, default, TimeSpan.Zero));
        Assert.Equal(1, attempts);

        var result = new SteamInstallResult();
        result.Observe("ERROR! Failed to install app '2278520' (No subscription)");
        // Exit code 0 still fails once a failure line has been observed, and that failure is not
        // retryable.
        var error = Assert.Throws<SteamInstallException>(() => result.EnsureSuccess(0, true, "설치 실패"));
        Assert.False(error.Retryable);
    }

    [Fact]
    public async Task AutosaveSavesAgainForAChangeDuringASaveNeverOverlapsAndKeepsAFailure()
    {
        var running = 0;
        var saves = 0;
        var fail = false;
        var release = new TaskCompletionSource();
        var queue = new AutosaveQueue(async () =>
        {
            Assert.Equal(1, Interlocked.Increment(ref running));
            saves++;
            if (saves == 1) await release.Task;
            Interlocked.Decrement(ref running);
            if (fail) throw new IOException("disk");
        });
        // The first save waits on release. A change marked meanwhile gets the same task, which
        // finishes only after a second save, and the running counter proves the two saves never
        // overlapped.
        queue.MarkChanged();
        var first = queue.SavePendingAsync();
        queue.MarkChanged();
        Assert.Same(first, queue.SavePendingAsync());
        release.SetResult();
        await first;
        Assert.Equal(2, saves);
        Assert.False(queue.HasPendingChanges);

        fail = true;
        queue.MarkChanged();
        // A failing save does not throw from SavePendingAsync; the change stays pending, and
        // FlushAsync reports it.
        await queue.SavePendingAsync();
        Assert.True(queue.HasPendingChanges);
        await Assert.ThrowsAsync<InvalidOperationException>(queue.FlushAsync);
    }

    [Fact]
    public void UpdateIsAvailableOnlyForANewerVersion()
    {
        Assert.True(new LauncherUpdateResult(new Version(1, 2), new Version(1, 3)).Available);
        Assert.False(new LauncherUpdateResult(new Version(1, 3), new Version(1, 3)).Available);
        Assert.False(new LauncherUpdateResult(new Version(1, 3), new Version(1, 2)).Available);
    }
}
