namespace Jalsavo.App.ViewModels;

/// <summary>
/// One entry of the banking navigator: the all-accounts view, a bank account or a saved view.
/// Mode is "View" or "Account"; AccountName is blank for views.
/// </summary>
public sealed record BankingNavigatorItemViewModel(
    string Key,
    string Group,
    string Name,
    string Detail,
    string Balance,
    string Count,
    string CountLabel,
    string AccountName,
    string Mode,
    bool IsSelected)
{
    public string CountText => $"{Count} {CountLabel}";
}

/// <summary>
/// A queue filter button with the number of rows it keeps.
/// </summary>
public sealed record BankingQueueFilterViewModel(string Key, string Label, string Count, bool IsSelected);
