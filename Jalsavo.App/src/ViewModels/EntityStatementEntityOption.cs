/*
 * Immutable entity option holding contact details, open balance and document count for statement
 * runs.
 */
namespace Jalsavo.App.ViewModels;

public sealed record EntityStatementEntityOption(
    string EntityId,
    string Name,
    string Code,
    string Email,
    string Phone,
    decimal OpenBalance,
    int OpenDocumentCount,
    string QuickSummary)
{
    public string DisplayName => $"{Name} ({Code})";
}
