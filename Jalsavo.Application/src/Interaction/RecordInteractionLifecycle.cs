/*
 * Vocabulary for actions on records and for the records themselves: how an action is grouped, how
 * much it matters, why it may be unavailable, what kind of authority a record carries, and its
 * sync state.
 */
namespace Jalsavo.Application.Interaction;

public enum InteractionActionGroup { Primary, Secondary, Utility, Overflow, Recovery, Contextual, Destructive, Audit }
public enum InteractionActionSignificance { Routine, Financial, Destructive }
public enum InteractionActionAvailability
{
    Available, NeedsSelection, NeedsLocalRecord, NeedsPermission, NeedsConnection,
    TemporarilyBlocked, NotApplicable, NotSupported, HiddenByChoice, HiddenByLicense
}

public enum RecordAuthorityKind
{ ImportedEvidence, LocalDraft, JalsavoPosted, ServerAuthoritative, Projection }

public enum RecordSyncState { NotApplicable, LocalOnly, AwaitingSync, Synced, Conflict, Failed }
