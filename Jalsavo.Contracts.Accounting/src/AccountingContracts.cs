/*
 * Immutable records for one accounting document line: the command carries the caller's values, and
 * the response repeats them and adds net and gross amounts.
 */
namespace Jalsavo.Contracts.Accounting;

/// <summary>
/// Because every property is required and init-only, each one must be set when the record is
/// created and cannot change afterwards.
/// </summary>
public sealed record DraftAccountingDocumentLineCommand
{
    public required string Description { get; init; }

    public required string AccountCode { get; init; }

    public required decimal Quantity { get; init; }

    public required decimal UnitAmount { get; init; }

    public required decimal TaxAmount { get; init; }
}

public sealed record DraftAccountingDocumentLineResponse
{
    public required string Description { get; init; }

    public required string AccountCode { get; init; }

    public required decimal Quantity { get; init; }

    public required decimal UnitAmount { get; init; }

    public required decimal TaxAmount { get; init; }

    public required decimal NetAmount { get; init; }

    public required decimal GrossAmount { get; init; }
}
