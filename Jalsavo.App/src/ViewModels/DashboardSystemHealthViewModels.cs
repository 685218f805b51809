/*
 * Dashboard system-health view models turn a plain tone string ("success", "warning", "danger",
 * "info") into hex colours and status labels for display. Sections hold metrics and actions, and
 * project their metrics into table rows. Every mapping uses a case-sensitive switch, so any other
 * tone value, including differently cased ones, falls to a neutral default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardSystemHealthStatusCardViewModel(
    string Title,
    string Status,
    string Detail,
    string Tone,
    string IconPath,
    string TargetSectionKey,
    string UnavailableReason)
{
    /// <summary>
    /// Null, empty or whitespace-only reasons all count as available; any visible text marks the
    /// card unavailable.
    /// </summary>
    public bool IsAvailable
        => string.IsNullOrWhiteSpace(UnavailableReason);

    public string ToneBrush
        => Tone switch
        {
            "success" => "#3BA37A",
            "warning" => "#DFA84A",
            "danger" => "#B91C1C",
            "info" => "#5B8DEF",
            _ => "#667085"
        };

    /// <summary>
    /// Pale tints for the same tones as ToneBrush, so a card's fill matches its accent colour.
    /// </summary>
    public string Background
        => Tone switch
        {
            "success" => "#ECF8F1",
            "warning" => "#FFF6E7",
            "danger" => "#FEE2E2",
            "info" => "#EFF6FF",
            _ => "#F6F8F7"
        };
}

public sealed record DashboardSystemHealthSectionViewModel(
    string Title,
    string Description,
    IReadOnlyList<DashboardSystemHealthMetricViewModel> Metrics,
    IReadOnlyList<DashboardSystemHealthActionViewModel> Actions)
{
    /// <summary>
    /// The section kind comes from a case-insensitive substring match on Title. A title containing
    /// both words reports true for both checks.
    /// </summary>
    public bool IsContinuitySection
        => Title.Contains("Continuity", StringComparison.OrdinalIgnoreCase);

    public bool IsDiagnosticsSection
        => Title.Contains("Diagnostics", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A section renders as a table only when neither Continuity nor Diagnostics matches.
    /// </summary>
    public bool IsTableSection
        => !IsContinuitySection && !IsDiagnosticsSection;

    /// <summary>
    /// Builds a new array on every read, copying each metric's fields and its derived StatusLabel.
    /// Actions are not included in the rows.
    /// </summary>
    public IReadOnlyList<DashboardSystemHealthTableRowViewModel> Rows
        => Metrics
            .Select(metric => new DashboardSystemHealthTableRowViewModel(
                metric.Title,
                metric.StatusLabel,
                metric.Value,
                metric.Detail,
                metric.Tone,
                metric.TargetSectionKey,
                metric.UnavailableReason))
            .ToArray();
}

public sealed record DashboardSystemHealthTableRowViewModel(
    string Metric,
    string Status,
    string Value,
    string Detail,
    string Tone,
    string TargetSectionKey,
    string UnavailableReason)
{
    public bool IsAvailable
        => string.IsNullOrWhiteSpace(UnavailableReason);

    public string ToneBrush
        => Tone switch
        {
            "success" => "#3BA37A",
            "warning" => "#DFA84A",
            "danger" => "#B91C1C",
            "info" => "#5B8DEF",
            _ => "#667085"
        };
}

public sealed record DashboardSystemHealthMetricViewModel(
    string Title,
    string Value,
    string Detail,
    string Tone,
    string TargetSectionKey,
    string UnavailableReason)
{
    public bool IsAvailable
        => string.IsNullOrWhiteSpace(UnavailableReason);

    /// <summary>
    /// For example, Tone "Success" misses the case-sensitive "success" arm and shows "Neutral".
    /// </summary>
    public string StatusLabel
        => Tone switch
        {
            "success" => "OK",
            "warning" => "Needs review",
            "danger" => "Blocked",
            "info" => "Info",
            _ => "Neutral"
        };

    /// <summary>
    /// Unlike the card and row brushes, the fallback here is a dark navy rather than grey.
    /// </summary>
    public string ToneBrush
        => Tone switch
        {
            "success" => "#3BA37A",
            "warning" => "#DFA84A",
            "danger" => "#B91C1C",
            "info" => "#5B8DEF",
            _ => "#0F2147"
        };

    public string DetailBrush
        => IsAvailable ? "#667085" : "#8997A8";
}
