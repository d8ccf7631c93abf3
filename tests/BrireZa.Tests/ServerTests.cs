/*
 * End-to-end tests that run the built program as a child process, or a Runtime that uses it as its
 * helper, against the programs in the stubs folder. XDG variables point data and state at a
 * TempFolder and PATH puts the stubs first, so each test's files stay in its own folder. The shell
 * scripts, SetUnixFileMode and ip netns require a Unix system.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BrireZa.Core;

namespace BrireZa.Tests;

/// <summary>The server jobs against the stand-ins in stubs/, with the built program as Runtime's helper.</summary>
public class ServerTests
{
    /// <summary>
    /// The built executable has no extension, as on Unix.
    /// </summary>
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "BrireZa");
    private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    /// <summary>
    /// Walks up from the output folder until a parent holds stubs.
    /// </summary>
    private static string FindStubs(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder)!);

    private static async Task<string> RunProgramAsync(string input, Dictionary<string, string> environment, params string[] arguments)
    {
        var psi = new ProcessStartInfo(Program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        foreach (var (key, value) in environment) psi.Environment[key] = value;
        using var process = Process.Start(psi)!;
        // Closing input after writing ends the program's read loop even without quit. Both output
        // streams are read before waiting, so a full pipe cannot block the child.
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        // A nonzero exit fails the test with the program's error output as the message.
        Assert.True(process.ExitCode == 0, await error);
        return await output;
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls every 100 ms and fails after 20 seconds.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 20_000, "시간 초과");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task TypedCommandsChangeAndShowTheConfig()
    {
        using var temp = new TempFolder();
        var output = await RunProgramAsync("set slotCount 8\nconfig\nquit\n", new() { ["XDG_DATA_HOME"] = temp.Root });
        Assert.Contains("\"slotCount\": 8", output);
    }

    [Fact]
    public async Task FirewallHelperLeavesOneRuleForTheProfile()
    {
        using var temp = new TempFolder();
        var server = temp["enshrouded_server.exe"];
        File.WriteAllText(server, "");
        var environment = new Dictionary<string, string> { ["XDG_STATE_HOME"] = temp.Root, ["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH") };
        var profile = Guid.NewGuid();
        for (var i = 0; i < 2; i++)
            await RunProgramAsync("", environment, "--firewall", profile.ToString(), server, "15637");
        var rule = Assert.Single(File.ReadAllLines(temp["netsh-firewall-rules.txt"]));
        Assert.StartsWith($"name=BrireZa {profile:N} dir=in action=allow protocol=UDP localport=15637", rule);
    }

    [Fact]
    public async Task InstallRunsSteamCmdAndWritesTheConfig()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp["steamcmd"]);
        foreach (var stub in new[] { "steamcmd.exe", "enshrouded_server.exe" })
            File.Copy(Path.Combine(Stubs, stub), Path.Combine(temp["steamcmd"], stub));
        // The Runtime gets the built program as its helper. The install must mark the server
        // installed, write the config file and log its completion.
        await using var runtime = new Runtime(temp.Root, helper: Program);
        await runtime.InstallAsync();
        Assert.True(runtime.Installed);
        Assert.True(File.Exists(runtime.Config.FilePath));
        Assert.Contains(runtime.Logs, x => x.Text == "서버 설치 완료");
    }

    [Fact]
    public async Task APermanentSteamCmdErrorIsNotRetried()
    {
        using var temp = new TempFolder();
        var steamcmd = Path.Combine(Directory.CreateDirectory(temp["steamcmd"]).FullName, "steamcmd.exe");
        // This script prints a failure line and exits 8 only for the app_update step. The file
        // mode lets it run, and a single attempt line in the log shows there was no retry.
        File.WriteAllText(steamcmd, "#!/bin/sh\ncase \"$*\" in *app_update*) echo \"ERROR! Failed to install app '2278520' (Disk write failure)\"; exit 8;; esac\n");
        File.SetUnixFileMode(steamcmd, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        await using var runtime = new Runtime(temp.Root, helper: Program);
        await Assert.ThrowsAsync<SteamInstallException>(runtime.InstallAsync);
        Assert.Single(runtime.Logs, x => x.Text.StartsWith("서버 설치 시도"));
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("10.99.77.2")]
    public async Task StartReachesReadyCountsNoPlayersAndStopsSafely(string ip)
    {
        using var temp = new TempFolder();
        await using var runtime = new Runtime(temp.Root, helper: Program);
        Directory.CreateDirectory(runtime.Profile.Install);
        var server = Path.Combine(runtime.Profile.Install, "enshrouded_server.exe");
        File.Copy(Path.Combine(Stubs, "enshrouded_server.exe"), server);
        var elsewhere = ip != "127.0.0.1";
        if (elsewhere)
        {
            // A server at an address that is not this machine's: the stand-in runs in a network
            // namespace of the test's own, reached through a veth pair.
            Assert.Equal(0, await ProcessTools.RunAsync("sh", ["-c", "ip netns del brireza-query 2>/dev/null; set -e; ip netns add brireza-query; " +
                "ip link add brireza-q0 type veth peer name brireza-q1 netns brireza-query; ip addr add 10.99.77.1/30 dev brireza-q0; ip link set brireza-q0 up; " +
                "ip -n brireza-query addr add 10.99.77.2/30 dev brireza-q1; ip -n brireza-query link set brireza-q1 up"], temp.Root, _ => { }, default));
            // The server file becomes a script that runs the stubs copy inside the namespace, on
            // the far end of the veth pair.
            File.WriteAllText(server, $"#!/bin/sh\nexec ip netns exec brireza-query {Path.Combine(Stubs, "enshrouded_server.exe")}\n");
        }
        try
        {
            int port;
            // Binding UDP port 0 lets the system pick a free port, which is released before the
            // server uses it as its query port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            await runtime.SaveAsync(new JsonObject { ["queryPort"] = port, ["ip"] = ip });

            await runtime.StartAsync();
            // Waits until the Runtime reports ready with a known count of zero players, not the
            // unknown null.
            await UntilAsync(() => runtime.Ready && runtime.ConnectedPlayers == 0);
            await runtime.StopAsync();
            Assert.False(runtime.Running);
            Assert.Equal("서버 종료 확인", runtime.Logs[^1].Text);
            // The server's own log, in the configured or default logs folder, must end with its
            // shutdown line, showing it finished shutting down rather than being cut off.
            var log = Directory.GetFiles(runtime.Config.Resolve(runtime.Config.Load(), "logDirectory", "./logs"), "*.log").Single();
            Assert.EndsWith("shutdown complete\n", File.ReadAllText(log));
        }
        finally
        {
            // Removes the namespace even when an assert failed.
            if (elsewhere) await ProcessTools.RunAsync("ip", ["netns", "del", "brireza-query"], temp.Root, _ => { }, default);
        }
    }
}
