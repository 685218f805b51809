/*
 * Immutable data records for draft accounting documents: a response with header fields, totals,
 * revision and lines, a request for one line, and a request carrying an expected revision.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record DraftAccountingDocumentResponse
{
    public required Guid DraftId { get; init; }

    public required Guid OrganisationId { get; init; }

    public required string DocumentType { get; init; }

    public Guid? ContactId { get; init; }

    public required string Status { get; init; }

    public string? Reference { get; init; }

    public string? DocumentNumber { get; init; }

    public required string CurrencyCode { get; init; }

    public DateOnly? TransactionDate { get; init; }

    public DateOnly? DueDate { get; init; }

    public required decimal NetTotal { get; init; }

    public required decimal TaxTotal { get; init; }

    public required decimal GrossTotal { get; init; }

    public required int Revision { get; init; }

    public required DateTime CreatedAtUtc { get; init; }

    public required DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// Lines defaults to an empty list, so a response built without lines still exposes no null
    /// list.
    /// </summary>
    public IReadOnlyList<DraftAccountingDocumentLineResponse> Lines { get; init; } = [];
}

public sealed record DraftAccountingDocumentLineRequest
{
    public string Description { get; init; } = string.Empty;

    public required string AccountCode { get; init; }

    /// <summary>
    /// Quantity defaults to 1 when a request omits it, while UnitAmount and TaxAmount default to
    /// zero.
    /// </summary>
    public decimal Quantity { get; init; } = 1m;

    public decimal UnitAmount { get; init; }

    public decimal TaxAmount { get; init; }
}

public sealed record DraftAccountingDocumentLifecycleRequest
{
    /// <summary>
    /// Being required, ExpectedRevision must be set in every object initializer, even when the
    /// intended value is zero.
    /// </summary>
    public required int ExpectedRevision { get; init; }
}
