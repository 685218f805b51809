/*
 * Workspace harness kinds, from review queue to settings workspace; zero is Unspecified, so an
 * unset value matches no workspace.
 */
namespace Jalsavo.App.ViewModels;

public enum WorkspaceHarnessKind
{
    Unspecified = 0,
    ReviewQueue = 1,
    Register = 2,
    EntityWorkspace = 3,
    WorkspaceSurface = 4,
    ReconciliationWorkspace = 5,
    LedgerExplorer = 6,
    ActivityTimeline = 7,
    Dashboard = 8,
    SystemDashboard = 9,
    SettingsWorkspace = 10
}
