/*
 * Modes for the context rail; Hidden is zero, so an unset field of this type is Hidden.
 */
namespace Jalsavo.App.ViewModels;

public enum ContextRailMode
{
    Hidden = 0,
    SelectionContext = 1,
    ActionsContext = 2,
    FiltersContext = 3,
    QueueContext = 4,
    SummaryContext = 5,
    InsightsContext = 6,
    DiagnosticsContext = 7,
    SettingsContext = 8
}
