/*
 * Immutable response record for one line of a tax calculation, holding its net, expected tax,
 * actual tax, variance and gross amounts; every property is required, so initializers must set all
 * nine.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record TaxCalculationLineResponse
{
    public required int LineNumber { get; init; }

    public required string Description { get; init; }

    public required string AccountCode { get; init; }

    public required string TaxType { get; init; }

    public required decimal NetAmount { get; init; }

    public required decimal ExpectedTaxAmount { get; init; }

    public required decimal ActualTaxAmount { get; init; }

    public required decimal Variance { get; init; }

    public required decimal GrossAmount { get; init; }
}
