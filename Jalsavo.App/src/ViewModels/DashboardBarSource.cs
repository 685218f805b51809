/*
 * Immutable positional record bundling one bar's label, period, decimal amount and display
 * strings.
 */
namespace Jalsavo.App.ViewModels;

internal sealed record DashboardBarSource(string Label, string Period, decimal Amount, string Value, string Count, string Detail, string TargetSectionKey, string Brush);
