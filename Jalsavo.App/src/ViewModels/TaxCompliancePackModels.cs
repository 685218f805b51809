/*
 * Immutable records hold the rows and summary of a tax compliance pack: adjustment lines,
 * exception lines, the filing pack itself, and a jurisdiction profile picked by name through
 * TaxJurisdictionProfile.For.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Date is nullable, so an adjustment line may carry no date.
/// </summary>
internal sealed record TaxAdjustmentLine(
    DateTime? Date,
    string AdjustmentType,
    string Reference,
    string Description,
    decimal NetAmount,
    decimal TaxAmount,
    string Reason,
    string Status);

internal sealed record TaxExceptionLine(
    string Severity,
    DateTime? Date,
    string DocumentType,
    string Reference,
    string Contact,
    string Issue,
    decimal Amount,
    string SuggestedAction,
    bool CanOpenSource);

/// <summary>
/// ExceptionsCount and SourceDocumentsIncluded are stored as passed in; nothing in this record
/// derives them from other fields.
/// </summary>
internal sealed record TaxFilingPackModel(
    string Period,
    string Jurisdiction,
    TaxBasis Basis,
    TaxReturnSummary Summary,
    string ReviewStatus,
    int ExceptionsCount,
    int SourceDocumentsIncluded,
    IReadOnlyList<string> Exclusions,
    IReadOnlyList<string> GeneratedFiles);

internal sealed record TaxJurisdictionProfile(
    string Name,
    string BasMappingLabel,
    bool HasExactLocalMapping)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "uk vat" or null falls to the generic profile with
    /// HasExactLocalMapping true, while each of the four named jurisdictions gets false.
    /// </summary>
    public static TaxJurisdictionProfile For(string jurisdiction) =>
        jurisdiction switch
        {
            "Australia GST" => new(
                "Australia GST",
                "BAS mapping planned where exact lodgement boxes need account/tax defaults.",
                HasExactLocalMapping: false),
            "New Zealand GST" => new(
                "New Zealand GST",
                "NZ GST return mapping uses current tax projection; IR filing integration is planned.",
                HasExactLocalMapping: false),
            "UK VAT" => new(
                "UK VAT",
                "UK VAT boxes 1-9 are modeled; reverse charge and cross-border boxes are planned where unsupported.",
                HasExactLocalMapping: false),
            "EU VAT" => new(
                "EU VAT",
                "EU VAT return boxes are generic until member-state filing profiles are implemented.",
                HasExactLocalMapping: false),
            _ => new(
                "Generic VAT/GST",
                "Generic VAT/GST filing boxes are available for accountant review.",
                HasExactLocalMapping: true),
        };
}
