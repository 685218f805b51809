/*
 * System health action record; a blank UnavailableReason marks it available, and Detail then reads
 * "Ready".
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardSystemHealthActionViewModel(
    string Title,
    string TargetSectionKey,
    string UnavailableReason,
    string IconPath)
{
    public bool IsAvailable => string.IsNullOrWhiteSpace(UnavailableReason);

    public string Detail => IsAvailable ? "Ready" : UnavailableReason;
}
