using System;
using Jalsavo.Application.Interaction;

namespace Jalsavo.App.ViewModels;

public static class DocumentWorkspacePresentation
{
    public static RecordProvenanceStripViewModel? ProvenanceFor(WorkItemRowViewModel row)
    {
        if (row is null) return null;
        // A local overlay row counts as posted when its status mentions Posted, Paid or Sent in
        // any case, or names a correction of a posted document. Any other local status is a draft.
        var authority = row.IsLocalOverlay ? (row.Status.Contains("Posted", StringComparison.OrdinalIgnoreCase) || row.Status.Contains("Paid", StringComparison.OrdinalIgnoreCase) || row.Status.Contains("Sent", StringComparison.OrdinalIgnoreCase) || row.Status is "PartSettled" or "Credited" or "WrittenOff" or "Voided" ? RecordAuthorityKind.JalsavoPosted : RecordAuthorityKind.LocalDraft) : RecordAuthorityKind.ImportedEvidence;
        // Checks run in priority order, so a status containing both "Conflict" and "Failed" shows
        // as Conflict. Any status matching none of the words, including an empty one, counts as
        // Synced.
        var sync = row.RemoteSyncStatus.Contains("Conflict", StringComparison.OrdinalIgnoreCase) ? RecordSyncState.Conflict : row.RemoteSyncStatus.Contains("Failed", StringComparison.OrdinalIgnoreCase) ? RecordSyncState.Failed : row.RemoteSyncStatus.Contains("Pending", StringComparison.OrdinalIgnoreCase) ? RecordSyncState.AwaitingSync : RecordSyncState.Synced;
        var sourceSystem = authority == RecordAuthorityKind.ImportedEvidence ? "Xero via GardeVo" : "Jalsavo";
        // Only upstream records get the third flag set to true; both local kinds pass false. The
        // row's reference display text is passed through unchanged.
        return new(new RecordProvenancePresentationMapper().Map(new RecordProvenance(authority, sync, authority == RecordAuthorityKind.ImportedEvidence, sourceSystem, row.RowReferenceDisplay)));
    }
}
