/*
 * Immutable records that hold a source document with its line items and links, compared by value
 * rather than by reference.
 */
namespace Jalsavo.Application.SourceEvidence;

/// <summary>
/// Record equality compares Lines and Links by list reference, so two documents with equal contents
/// but separate list instances are unequal.
/// </summary>
public sealed record CanonicalSourceDocument(
    CanonicalSourceProvenance Provenance,
    CanonicalSourceDocumentKind Kind,
    string DocumentNumber,
    string PartySourceId,
    string PartyName,
    DateOnly? DocumentDate,
    DateOnly? DueDate,
    string CurrencyCode,
    decimal ExchangeRate,
    decimal NetTotal,
    decimal TaxTotal,
    decimal GrossTotal,
    decimal OpenBalance,
    string Status,
    IReadOnlyList<CanonicalSourceDocumentLine> Lines,
    IReadOnlyList<CanonicalSourceLink> Links);

/// <summary>
/// LineAmount is stored as given and is not computed from Quantity times UnitAmount.
/// </summary>
public sealed record CanonicalSourceDocumentLine(
    string LineIdentity,
    string Description,
    decimal Quantity,
    decimal UnitAmount,
    decimal LineAmount,
    string ItemSourceId,
    string AccountSourceId,
    string TaxCodeSourceId,
    string ClassSourceId,
    string DepartmentSourceId);

/// <summary>
/// Two links with the same type and id compare equal.
/// </summary>
public sealed record CanonicalSourceLink(string TargetType, string TargetSourceId);
