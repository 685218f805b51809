/*
 * Two view models hold display strings for dashboard business-health entries: one for a note and
 * one for a queue item. Constructors take every value up front. Notes can change any field later
 * with change notifications. Queue items can update only Title, Amount and ActionLabel; their
 * count, brush and target keys stay fixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jalsavo.App.Services;
using System.Net.Http;

namespace Jalsavo.App.ViewModels;

/// <summary>
public sealed partial class DashboardBusinessHealthNoteViewModel : ObservableObject
{
    /// <summary>
    /// Values go through the generated properties, so change notifications fire, though no listener
    /// can be attached yet.
    /// </summary>
    public DashboardBusinessHealthNoteViewModel(string title, string detail, string marker, string toneBrush)
    {
        Title = title;
        Detail = detail;
        Marker = marker;
        ToneBrush = toneBrush;
    }

    /// <summary>
    /// The toolkit generates a public Detail property that raises PropertyChanged when the value
    /// changes, which is why these classes must be partial.
    /// </summary>
    [ObservableProperty]
    private string _detail;

    [ObservableProperty]
    private string _marker;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _toneBrush;
}

public sealed partial class DashboardBusinessHealthQueueItemViewModel : ObservableObject
{
    public DashboardBusinessHealthQueueItemViewModel(
        string title,
        string countDisplay,
        string toneBrush,
        string amount,
        string actionLabel,
        string? targetNavigationKey,
        string? targetItemKey)
    {
        Title = title;
        CountDisplay = countDisplay;
        ToneBrush = toneBrush;
        Amount = amount;
        ActionLabel = actionLabel;
        TargetNavigationKey = targetNavigationKey;
        TargetItemKey = targetItemKey;
    }

    [ObservableProperty]
    private string _actionLabel;

    [ObservableProperty]
    private string _amount;

    /// <summary>
    /// Get-only and set once in the constructor, so no change notification is ever raised.
    /// </summary>
    public string CountDisplay { get; }

    /// <summary>
    /// Nullable, and the constructor stores null unchecked.
    /// </summary>
    public string? TargetItemKey { get; }

    public string? TargetNavigationKey { get; }

    [ObservableProperty]
    private string _title;

    public string ToneBrush { get; }
}
