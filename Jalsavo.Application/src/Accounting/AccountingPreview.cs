/*
 * Carries the input for writing off a balance on a source draft and the correction record that
 * results. The record converts itself to the contracts response and delegates its nested
 * settlement state to that state's own conversion.
 */
namespace Jalsavo.Application.Accounting;

using Jalsavo.Domain.Accounting;

public sealed record WriteOffDocumentBalanceCommand(
    Guid OrganisationId,
    Guid SourceDraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    decimal Amount,
    string AccountCode,
    string Reference,
    string IdempotencyKey);

public sealed record CorrectionRecord(
    Guid CorrectionId,
    Guid OrganisationId,
    Guid SourceDraftId,
    Guid LedgerEntryId,
    string CorrectionType,
    decimal Amount,
    string Reference,
    DateTime CreatedAtUtc,
    SettlementStateRecord SettlementState)
{
    /// <summary>
    /// Copies each field one for one. SettlementState must not be null, because its ToResponse is
    /// called directly.
    /// </summary>
    public Contracts.Accounting.CorrectionResponse ToResponse() =>
        new()
        {
            CorrectionId = CorrectionId,
            OrganisationId = OrganisationId,
            SourceDraftId = SourceDraftId,
            LedgerEntryId = LedgerEntryId,
            CorrectionType = CorrectionType,
            Amount = Amount,
            Reference = Reference,
            CreatedAtUtc = CreatedAtUtc,
            SettlementState = SettlementState.ToResponse()
        };
}
