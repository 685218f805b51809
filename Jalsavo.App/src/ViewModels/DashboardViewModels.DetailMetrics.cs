/*
 * Immutable records for dashboard detail cards: a titled, observable list of label/value metrics,
 * each optionally carrying a hidden value to reveal and a filter to navigate to, plus a period
 * bar's range, total, count and average.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

internal sealed record DashboardPeriodBarSource(
    string Label,
    DateTime Start,
    DateTime End,
    decimal Amount,
    int Count,
    decimal Average);
public sealed record DetailMetricViewModel(
    string Label,
    string Value,
    string SensitiveFieldClass = "",
    string SensitiveValue = "",
    string SensitiveRevealKey = "",
    string SensitiveFieldName = "",
    bool IsSensitiveRevealed = false,
    string NavigationTargetSectionKey = "",
    string NavigationFilterMode = "",
    string NavigationFilterValue = "",
    string NavigationFilterLabel = "")
{
    /// <summary>
    /// Lets a (label, value) tuple stand in for a metric, with all reveal and navigation fields
    /// left empty.
    /// </summary>
    public static implicit operator DetailMetricViewModel((string Label, string Value) metric) =>
        new(metric.Label, metric.Value);

    /// <summary>
    /// Shows Value unless revealed and both reveal key and sensitive value are non-blank, so a bare
    /// reveal flag changes nothing.
    /// </summary>
    public string DisplayValue => IsSensitiveRevealed && HasSensitiveReveal ? SensitiveValue : Value;

    public bool HasSensitiveReveal =>
        !string.IsNullOrWhiteSpace(SensitiveRevealKey) &&
        !string.IsNullOrWhiteSpace(SensitiveValue);

    /// <summary>
    /// Section, mode and value must all be non-blank; the label only feeds the tooltip.
    /// </summary>
    public bool HasNavigationTarget =>
        !string.IsNullOrWhiteSpace(NavigationTargetSectionKey) &&
        !string.IsNullOrWhiteSpace(NavigationFilterMode) &&
        !string.IsNullOrWhiteSpace(NavigationFilterValue);

    public string RevealToolTip =>
        IsSensitiveRevealed
            ? $"Hide {Label}"
            : $"Reveal {Label}";

    public string NavigationToolTip =>
        HasNavigationTarget
            ? $"Open {NavigationFilterLabel}"
            : string.Empty;
}
public sealed record DetailCardViewModel(
    string Title,
    ObservableCollection<DetailMetricViewModel> Metrics);
