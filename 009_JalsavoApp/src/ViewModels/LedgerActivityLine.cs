namespace Jalsavo.App.ViewModels;

/// <summary>One account activity line taken from a ledger source.</summary>
internal sealed record LedgerActivityLine(
    string? AccountCode,
    string? AccountName,
    string? AccountType,
    decimal Amount,
    System.DateTime Date,
    int? JournalNumber,
    string? SourceType,
    string? SourceReference,
    string? SourceId,
    string Description,
    int LineIndex,
    string SourceLayer);
