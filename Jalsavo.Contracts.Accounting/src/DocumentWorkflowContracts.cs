/*
 * Request shapes for creating and updating draft accounting documents; only creation sets the
 * document type, while an update carries an expected revision instead.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record CreateDraftAccountingDocumentRequest
{
    public required string DocumentType { get; init; }
    public Guid? ContactId { get; init; }
    public string? Reference { get; init; }
    /// <summary>
    /// Falls back to "AUD" when an initializer omits it, here and in the update request.
    /// </summary>
    public string CurrencyCode { get; init; } = "AUD";
    public DateOnly? TransactionDate { get; init; }
    public DateOnly? DueDate { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so an omitted line list is empty rather than null.
    /// </summary>
    public IReadOnlyList<DraftAccountingDocumentLineRequest> Lines { get; init; } = [];
}

public sealed record UpdateDraftAccountingDocumentRequest
{
    public required int ExpectedRevision { get; init; }
    public Guid? ContactId { get; init; }
    public string? Reference { get; init; }
    public string CurrencyCode { get; init; } = "AUD";
    public DateOnly? TransactionDate { get; init; }
    public DateOnly? DueDate { get; init; }
    public IReadOnlyList<DraftAccountingDocumentLineRequest> Lines { get; init; } = [];
}
