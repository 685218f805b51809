/*
 * Immutable record pairing a diagnostics title and value with an icon path.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardSystemHealthDiagnosticsItemViewModel(
    string Title,
    string Value,
    string IconPath);
