namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Represents a draft accounting document line object used within Jalsavo.
/// </summary>
public sealed record DraftAccountingDocumentLine(
    string Description,
    string AccountCode,
    decimal Quantity,
    decimal UnitAmount,
    decimal TaxAmount)
{
    /// <summary>
    /// Gets the net amount value.
    /// </summary>
    public decimal NetAmount => decimal.Round(Quantity * UnitAmount, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Gets the gross amount value.
    /// </summary>
    public decimal GrossAmount => decimal.Round(NetAmount + TaxAmount, 4, MidpointRounding.AwayFromZero);
}
