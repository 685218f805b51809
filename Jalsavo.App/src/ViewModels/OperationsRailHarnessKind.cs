/*
 * Operations rail harness kinds; zero is Unspecified, so an unset field can be detected.
 */
namespace Jalsavo.App.ViewModels;

public enum OperationsRailHarnessKind
{
    Unspecified = 0,
    FilterRail = 1,
    QueueRail = 2,
    InsightRail = 3,
    ActionRail = 4,
    DiagnosticRail = 5,
    SelectionRail = 6,
    SettingsRail = 7
}
