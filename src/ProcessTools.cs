using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrireZa.Core;

public static class ProcessTools
{
    /// <summary>Starts the dedicated server without a window in its install folder.</summary>
    public static Process StartServer(string exe, string workingDirectory) =>
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true })
        ?? throw new IOException("서버 프로세스를 시작하지 못했습니다.");

    /// <summary>
    /// Runs a program, hands each stdout and stderr line to output and returns its exit code. On
    /// cancellation the program and its children are killed.
    /// </summary>
    public static async Task<int> RunAsync(string exe, IEnumerable<string> arguments, string workingDirectory, Action<string> output, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = psi };
        DataReceivedEventHandler forward = (_, e) => { if (e.Data != null) output(e.Data); };
        process.OutputDataReceived += forward;
        process.ErrorDataReceived += forward;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>
    /// The --signal-stop helper: sends the console interrupt to the process, but only when its start
    /// time in UTC ticks matches, so a reused PID is left alone. Returns the helper's exit code.
    /// </summary>
    public static int SignalStop(int pid, long startTicks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Outside Windows the start time is known to the clock tick only, and each process
            // derives it from its own reading of the boot time, so two readings differ by some
            // milliseconds; a reused PID would still have started much later.
            var difference = Math.Abs(process.StartTime.ToUniversalTime().Ticks - startTicks);
            if (OperatingSystem.IsWindows() ? difference != 0 : difference >= TimeSpan.TicksPerSecond) return 2;
            if (!OperatingSystem.IsWindows()) return kill(pid, SIGINT) == 0 ? 0 : 3;
            // A process can hold one console only, so the helper leaves its own and joins the
            // server's; it ignores Ctrl+C itself, then sends it to every process on that console.
            FreeConsole();
            if (!AttachConsole((uint)pid)) return 3;
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            return GenerateConsoleCtrlEvent(0, 0) ? 0 : 3;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return 1;
        }
    }

    private const int SIGINT = 2;
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
}
