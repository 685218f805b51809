/*
 * Immutable dashboard action whose availability comes from UnavailableReason rather than a
 * separate flag.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardActionViewModel(
    string Label,
    string IconPath,
    string TargetSectionKey,
    string UnavailableReason)
{
    /// <summary>
    /// A null, empty or whitespace-only reason counts as available.
    /// </summary>
    public bool IsAvailable => string.IsNullOrWhiteSpace(UnavailableReason);

    public string AvailabilityText => IsAvailable ? "Available" : "Unavailable";

    public string AvailabilityDetail => IsAvailable ? "Ready" : UnavailableReason;
}
