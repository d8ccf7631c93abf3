/*
 * Reads typed commands from standard input one line at a time and carries each out on a single
 * Runtime, printing its log entries and any errors to the console, while a background loop calls
 * Runtime.TickAsync once a second. Started with the exact --signal-stop or --firewall arguments,
 * it runs only that helper and exits with the helper's code, without creating a Runtime. A failing
 * command or tick prints its message and the program keeps going. Quit, or the end of input,
 * disposes the Runtime before exit.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrireZa.Core;

/// <summary>
/// The console launcher: typed commands over one Runtime, plus the helper modes that Runtime and
/// Firewall run on this executable.
/// </summary>
public static class Program
{
    private const string Commands = "명령: status, install, start, stop, restart, connect DIR, installdir DIR, config, game, set KEY JSON, access, firewall, backup, backups, restore PATH, delete PATH, schedule HH:mm on|off, restarts on|off [HH:mm ...], activate KEY, signout, notify, profiles, profile add LABEL, profile use ID, quit";

    public static async Task<int> Main(string[] args)
    {
        // Both helper modes match exact argument count and order, and anything else falls through
        // to the launcher. SignalStop's code becomes the exit code: 0 when the signal was sent, 1
        // for a lookup error, 2 for a start time mismatch, 3 when sending failed.
        if (args is ["--signal-stop", var pid, var ticks])
            return ProcessTools.SignalStop(int.Parse(pid), long.Parse(ticks));
        if (args is ["--firewall", var profile, var executable, var port])
        {
            // Failures go to standard error and give exit code 1, so the caller can tell the
            // outcome by the code alone.
            try { Firewall.Apply(Guid.Parse(profile), executable, int.Parse(port)); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        var runtime = new Runtime();
        runtime.Logged += entry => Console.WriteLine($"{entry.Time:HH:mm:ss} {entry.Level} {entry.Text}");
        // Runs for the life of the process and is never awaited. Catching inside the loop keeps
        // one failing tick from ending later ones.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync())
            {
                try { await runtime.TickAsync(); }
                catch (Exception ex) { Console.WriteLine("오류: " + ex.Message); }
            }
        });
        Console.WriteLine(Commands);
        while (Console.ReadLine() is { } line)
        {
            // Splits off only the first word, so for set slotCount 8 the command is set and rest
            // is slotCount 8, keeping the spaces that paths, labels and JSON may need.
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                if (words[0] == "quit") { await runtime.DisposeAsync(); return 0; }
                await RunCommandAsync(runtime, words[0], rest);
            }
            catch (Exception ex) { Console.WriteLine("오류: " + ex.Message); }
        }
        // Reached only when input ends without quit; here a failed dispose gives exit code 1.
        try { await runtime.DisposeAsync(); }
        catch (Exception ex) { Console.WriteLine("오류: " + ex.Message); return 1; }
        return 0;
    }

    private static async Task RunCommandAsync(Runtime runtime, string command, string rest)
    {
        // The list patterns on the split words check how many arguments were given, while path
        // arguments take the whole trimmed rest, so connect with a folder named My Server passes
        // My Server intact. A command whose argument count fits no case reaches default and prints
        // the command list.
        switch (command, Split(rest))
        {
            case ("status", _):
                Console.WriteLine($"상태 {runtime.State} · 설치 {runtime.Installed} · 실행 {runtime.Running} · 준비 {runtime.Ready} · PRO {runtime.Pro}");
                Console.WriteLine($"접속자 {runtime.ConnectedPlayers?.ToString() ?? "확인 중"} · CPU {runtime.Cpu:0.0}% · 메모리 {runtime.MemoryGb:0.00}GB · 마지막 저장 {runtime.LastWrite?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-"}");
                Console.WriteLine($"프로필 {runtime.Profile.Label} · 설치 폴더 {runtime.Profile.Install}");
                break;
            case ("install", _): await runtime.InstallAsync(); break;
            case ("start", _): await runtime.StartWithInstallAsync(); break;
            case ("stop", _): await runtime.StopAsync(); break;
            case ("restart", _): await runtime.RestartAsync(); break;
            case ("connect", [_, ..]): await runtime.ConnectAsync(rest); break;
            case ("installdir", [_, ..]): await runtime.ChangeInstallDirectoryAsync(rest); break;
            case ("config", _):
                // Secrets are masked in a copy before printing, and relaxed escaping keeps
                // non-ASCII text readable instead of writing escape sequences.
                Console.WriteLine(ServerConfig.ShareSafe(runtime.Config.Load()).ToJsonString(new JsonSerializerOptions(Store.Json) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                break;
            case ("game", _):
                var values = GameplaySchema.EditorSettings(runtime.Config.Load());
                foreach (var field in GameplaySchema.Fields)
                    Console.WriteLine($"{field.Label} · {field.Key} = {values[field.Key]?.ToJsonString()}");
                break;
            // Needs a key and at least one more word. Because rest starts with the key, slicing
            // past it leaves the JSON with its spaces: slotCount 8 leaves " 8", which parses as
            // the number 8 and is saved as a one-key patch.
            case ("set", [var key, _, ..]):
                await runtime.SaveAsync(new JsonObject { [key] = JsonNode.Parse(rest[key.Length..]) });
                break;
            case ("access", _):
                foreach (var access in runtime.ConnectionAccesses())
                    Console.WriteLine($"{access.Name} · 비밀번호 {access.Password} · {(access.Administrator ? "관리자" : "일반")}");
                break;
            case ("firewall", _): await runtime.AllowFirewallAsync(); break;
            case ("backup", _): await runtime.BackupAsync(); break;
            case ("backups", _):
                foreach (var backup in runtime.Backups.List(runtime.Profile))
                    Console.WriteLine($"{backup.Path} · {backup.Manifest.Kind} · {backup.Manifest.Created.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {backup.Size} bytes");
                break;
            case ("restore", [_, ..]): await runtime.RestoreAsync(rest); break;
            case ("delete", [_, ..]): await runtime.DeleteBackupAsync(rest); break;
            case ("schedule", [var time, var onOff]): await runtime.SaveBackupScheduleAsync(time, OnOff(onOff)); break;
            // Every listed time becomes an enabled slot with no LastRunDate; restarts off with no
            // times passes an empty list.
            case ("restarts", [var onOff, .. var times]):
                await runtime.SaveRestartOptionsAsync(times.Select(time => new RestartSchedule { Enabled = true, Time = time }).ToList(), OnOff(onOff));
                break;
            case ("activate", _): await runtime.ActivateAsync(rest); break;
            case ("signout", _): runtime.SignOut(); break;
            case ("notify", _): await runtime.NotifyAsync("테스트 알림", test: true); break;
            case ("profiles", _):
                foreach (var profile in runtime.Store.Settings.Profiles)
                    Console.WriteLine($"{(profile.Id == runtime.Store.Settings.Active ? "*" : " ")} {profile.Id} · {profile.Label} · {profile.Install}");
                break;
            // Skips the three letters of add, so the label keeps its inner spaces: add My Server
            // gives My Server.
            case ("profile", ["add", _, ..]): await runtime.AddProfileAsync(rest[3..].Trim()); break;
            case ("profile", ["use", var id]): await runtime.ChangeProfileAsync(Guid.Parse(id)); break;
            default: Console.WriteLine(Commands); break;
        }
    }

    private static string[] Split(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Matches the exact lowercase words only; anything else throws, and Main prints the message.
    /// </summary>
    private static bool OnOff(string word) => word switch
    {
        "on" => true,
        "off" => false,
        _ => throw new InvalidDataException("on 또는 off를 입력하세요."),
    };
}
