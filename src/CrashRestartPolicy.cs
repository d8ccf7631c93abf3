namespace BrireZa.Core;

/// <summary>
/// Crash recovery: a restart is due 30 seconds after a crash, and no more than three are begun in
/// any 15 minutes.
/// </summary>
public sealed class CrashRestartPolicy
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private const int MaxRestarts = 3;
    private readonly object sync = new();
    private readonly List<DateTimeOffset> begun = [];
    private DateTimeOffset? due;

    /// <summary>Queues a restart due in 30 seconds, or returns false once three were begun within 15 minutes.</summary>
    public bool Queue(DateTimeOffset now)
    {
        lock (sync)
        {
            begun.RemoveAll(time => now - time >= Window);
            if (begun.Count >= MaxRestarts) return false;
            due = now + Delay;
            return true;
        }
    }

    /// <summary>True once when the queued restart is due; it then counts as begun.</summary>
    public bool TryBegin(DateTimeOffset now)
    {
        lock (sync)
        {
            if (due is not { } time || now < time) return false;
            due = null;
            begun.Add(now);
            return true;
        }
    }

    public void Cancel()
    {
        lock (sync) due = null;
    }

    public void Reset()
    {
        lock (sync) { due = null; begun.Clear(); }
    }
}
