/*
 * Reports the update state as text read from the update journal, which is reloaded on every call.
 * No journal gives Idle, and a loaded journal gives its snapshot's current state. A corrupt
 * journal or any other outcome reports RepairRequired.
 */
namespace Prirelix.Edge.Service.Updates;

internal sealed class JournalUpdateStatusProvider : IUpdateStatusProvider
{
    private readonly UpdateJournalStore journalStore;

    public JournalUpdateStatusProvider(UpdateJournalStore journalStore)
    {
        this.journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore));
    }

    public string GetCurrentState()
    {
        var result = journalStore.Load();
        return result.Outcome switch
        {
            UpdateJournalLoadOutcome.NotFound => UpdateOperationState.Idle.ToString(),
            UpdateJournalLoadOutcome.Loaded => result.Snapshot.CurrentState.ToString(),
            UpdateJournalLoadOutcome.Corrupt => UpdateOperationState.RepairRequired.ToString(),
            _ => UpdateOperationState.RepairRequired.ToString(),
        };
    }
}
