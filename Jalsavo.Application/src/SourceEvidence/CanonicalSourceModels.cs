/*
 * Immutable sealed records carry contacts, accounts and items from a source, each tagged with a
 * CanonicalSourceProvenance. As records, two instances are equal when every field matches.
 */
namespace Jalsavo.Application.SourceEvidence;

/// <summary>
/// DisplayName is required, while the company, name parts, email and phone may each be null.
/// </summary>
public sealed record CanonicalSourceContact(
    CanonicalSourceProvenance Provenance,
    CanonicalContactRole Role,
    string DisplayName,
    string? CompanyName,
    string? GivenName,
    string? FamilyName,
    string? Email,
    string? Phone,
    decimal Balance,
    bool IsActive);

public sealed record CanonicalSourceAccount(
    CanonicalSourceProvenance Provenance,
    string Name,
    string? Number,
    string AccountType,
    string? AccountSubType,
    string CurrencyCode,
    decimal CurrentBalance,
    bool IsActive);

/// <summary>
/// Income and expense accounts are linked by source id strings, not by CanonicalSourceAccount
/// instances, and either link may be null.
/// </summary>
public sealed record CanonicalSourceItem(
    CanonicalSourceProvenance Provenance,
    string Name,
    string? Description,
    string ItemType,
    string? IncomeAccountSourceId,
    string? ExpenseAccountSourceId,
    decimal? UnitPrice,
    decimal? PurchaseCost,
    bool IsActive);
