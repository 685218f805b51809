/*
 * What opening a row does; zero is Unspecified, so a default value names no behavior.
 */
namespace Jalsavo.App.ViewModels;

public enum RowOpenBehaviorKind
{
    Unspecified = 0,
    SelectUpdatesRail = 1,
    SelectsWorkspacePane = 2,
    OpenDocumentDetail = 3,
    LoadReviewPane = 4,
    OpenLedgerDetail = 5,
    OpenEntityWorkspace = 6
}
