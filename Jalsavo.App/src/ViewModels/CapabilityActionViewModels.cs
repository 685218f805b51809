/*
 * Immutable records carry display data for a document version picker and for invoice capability
 * actions grouped under titles. Derived properties turn each action's availability flag and
 * requirement strings into status text, hex colour pairs and a detail line.
 */
namespace Jalsavo.App.ViewModels;

public sealed record TemporalDocumentVersionOptionViewModel(
    string DisplayName,
    DateTime? TargetInstantUtc,
    string Basis,
    string Confidence,
    string Detail,
    Guid? SnapshotId)
{
    /// <summary>
    /// Shared default option: a null instant and a null snapshot mark the live projection rather
    /// than a reconstructed historical state.
    /// </summary>
    public static TemporalDocumentVersionOptionViewModel CurrentProjection { get; } = new(
        DisplayName: "Current projection",
        TargetInstantUtc: null,
        Basis: "Projection",
        Confidence: "CurrentProjectionSelected",
        Detail: "Viewing the current Jalsavo projection. Select a source snapshot to reconstruct a historical state.",
        SnapshotId: null);
}

public sealed record InvoiceActionGroupViewModel(
    string Title,
    System.Collections.ObjectModel.ObservableCollection<InvoiceCapabilityActionViewModel> Actions);

public sealed record InvoiceCapabilityActionViewModel(
    string Key,
    string Label,
    string Layer,
    bool IsAvailable,
    string Reason,
    string CapabilityState,
    string RequiredMilestone = "",
    string RequiredDomainCapability = "")
{
    public string Availability => IsAvailable ? "Available" : "Unavailable";

    public string AvailabilityBackground => IsAvailable ? "#DCFCE7" : "#E2E8F0";

    public string AvailabilityForeground => IsAvailable ? "#15803D" : "#64748B";

    /// <summary>
    /// When no domain capability is required, only Reason is shown. Otherwise the capability and
    /// milestone are appended, even if RequiredMilestone is empty.
    /// </summary>
    public string CapabilityDetail => string.IsNullOrWhiteSpace(RequiredDomainCapability)
        ? Reason
        : $"{Reason} Required: {RequiredDomainCapability}. Milestone: {RequiredMilestone}.";
}
