namespace Jalsavo.App.ViewModels;

/// <summary>One account activity line taken from a ledger source; a locally posted document's line carries its own tax.</summary>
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
    string SourceLayer,
    decimal Tax = 0m);
