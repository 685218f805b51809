/*
 * Turns the projected sync stage of one draft sales invoice into a short badge label. Load builds
 * a projection service over the candidate source and the publishing store, asks it for that
 * organisation's draft, and hands the resulting stage to FromStage for the text mapping.
 */
using System;

using Jalsavo.Application.Sync;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Converts a <c>ProviderRecordSyncStage</c> into the operator-facing
/// Draft Sales Invoice sync badge without applying lifecycle or ledger legality.
/// </summary>
public sealed record InvoiceSyncStatusPresentation(string Label)
{
    public static InvoiceSyncStatusPresentation Load(
        IProviderPublishingCandidateSource candidateSource,
        IProviderPublishingStore store,
        Guid organisationId,
        Guid sourceDraftId)
    {
        ProviderRecordSyncStateProjectionService service = new(candidateSource, store);
        return FromStage(service.LoadSalesInvoice(organisationId, sourceDraftId));
    }

    /// <summary>
    /// Any stage without its own arm, including undefined enum values, is shown as Local.
    /// </summary>
    public static InvoiceSyncStatusPresentation FromStage(ProviderRecordSyncStage stage) => new(
        stage switch
        {
            ProviderRecordSyncStage.Publishing => "Publishing",
            ProviderRecordSyncStage.AwaitingConfirmation => "Awaiting confirmation",
            ProviderRecordSyncStage.Synced => "Synced",
            ProviderRecordSyncStage.FailedOrConflict => "Failed / conflict",
            _ => "Local"
        });
}
