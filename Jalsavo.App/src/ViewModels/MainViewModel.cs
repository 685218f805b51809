/*
 * Immutable records that carry preformatted dashboard business-health data to the view, deriving
 * availability and hex colour strings from their own fields.
 */
using Jalsavo.App.Services;
using Jalsavo.Application;
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using Jalsavo.Persistence.Sqlite;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public sealed record DashboardBusinessHealthMetricViewModel(
    string Title,
    string Value,
    string Detail,
    string Tone,
    string TargetSectionKey = "Home",
    string UnavailableReason = "",
    string SparklinePath = "")
{
    /// <summary>
    /// A metric counts as available when UnavailableReason is null, empty or whitespace, so the
    /// default "" keeps it available and any text reason marks it unavailable.
    /// </summary>
    public bool IsAvailable => string.IsNullOrWhiteSpace(UnavailableReason);
    public bool HasSparkline => !string.IsNullOrWhiteSpace(SparklinePath);
    /// <summary>
    /// The match is case-sensitive, so "Success", an empty tone or any unknown tone falls back to
    /// "#0F2147".
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#0F2147"
    };
    /// <summary>
    /// Detail text switches to a lighter grey when the metric is unavailable.
    /// </summary>
    public string DetailBrush => IsAvailable ? "#667085" : "#8997A8";
}

/// <summary>
/// Value, Percentage and Count arrive as display strings, while Width stays numeric for layout.
/// </summary>
public sealed record DashboardBusinessHealthBarViewModel(
    string Label,
    string Value,
    string Percentage,
    string Count,
    double Width,
    string Brush,
    string Tooltip);
