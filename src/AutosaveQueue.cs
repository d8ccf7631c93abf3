/*
 * MarkChanged bumps a revision counter. SavePendingAsync starts one save loop only when none is
 * running and revision differs from persisted, and the loop repeats until they match. A failed
 * save stops the loop and is kept in Failure, which FlushAsync rethrows.
 */
namespace BrireZa.Core;

/// <summary>이전 저장이 끝난 뒤에만 다음 저장을 시작하고, 처리 중 들어온 변경은 버리지 않는다.</summary>
public sealed class AutosaveQueue
{
    private readonly Func<Task> saveAction;
    private long revision;
    private long persisted;
    private Task pending = Task.CompletedTask;
    public AutosaveQueue(Func<Task> save) => saveAction = save;
    public bool HasPendingChanges => revision != persisted;
    public Exception? Failure { get; private set; }

    public void MarkChanged() => revision++;

    public Task SavePendingAsync()
    {
        if (pending.IsCompleted && HasPendingChanges) pending = SaveLoopAsync();
        return pending;
    }

    private async Task SaveLoopAsync()
    {
        while (HasPendingChanges)
        {
            // Taken before awaiting, so a change marked mid-save leaves revision above snapshot
            // and forces another pass.
            var snapshot = revision;
            try { await saveAction(); persisted = snapshot; Failure = null; }
            catch (Exception ex) { Failure = ex; break; }
        }
    }

    public async Task FlushAsync()
    {
        await SavePendingAsync();
        if (Failure != null) throw new InvalidOperationException("자동 저장 실패: " + Failure.Message, Failure);
    }
}
