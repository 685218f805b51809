/*
 * Kinds of bulk-action model; zero is Unspecified, a separate value from None.
 */
namespace Jalsavo.App.ViewModels;

public enum BulkActionModelKind
{
    Unspecified = 0,
    None = 1,
    SelectionActions = 2,
    BatchWorkflow = 3,
    LedgerExport = 4
}
