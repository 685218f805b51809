/*
 * Carries one journal line's account, amount and tax fields, each of which may be null.
 */
namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Record equality compares all twelve fields; nothing here ties the three amounts together.
/// </summary>
public sealed record GardeVoJournalLineRecord(
    int? JournalId,
    Guid? JournalLineId,
    Guid? AccountId,
    string? AccountCode,
    string? AccountType,
    string? AccountName,
    decimal? NetAmount,
    decimal? GrossAmount,
    decimal? TaxAmount,
    string? Description,
    string? TaxType,
    string? TaxName);
