/*
 * List harness kinds; zero is Unspecified, so an unset value can be told apart from a real kind.
 */
namespace Jalsavo.App.ViewModels;

public enum ListHarnessKind
{
    Unspecified = 0,
    RegisterList = 1,
    DocumentList = 2,
    WorkQueueList = 3,
    LedgerList = 4
}
