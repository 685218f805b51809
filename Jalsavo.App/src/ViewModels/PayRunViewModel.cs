/*
 * Derives pay-run display values from the shell's rows for the payroll pay-runs section, or from
 * an empty list when the shell returns none. Every property re-reads those rows on each access, so
 * nothing is cached.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>Derived presentation state for payroll runs.</summary>
public sealed class PayRunViewModel
{
    private readonly MainWindowViewModel _shell;
    private const string PayRunsSectionKey = "Payroll:Pay Runs";

    public PayRunViewModel(MainWindowViewModel shell) => _shell = shell;

    public IReadOnlyList<WorkItemRowViewModel> PayRunRows =>
        _shell.GetSectionRows(PayRunsSectionKey) ?? Array.Empty<WorkItemRowViewModel>();

    /// <summary>
    /// Rows with blank references are dropped. When references repeat, ignoring case, the first
    /// row's PaymentState is kept.
    /// </summary>
    public IReadOnlyDictionary<string, string> PayRunPaymentDateMap => PayRunRows
        .Where(row => !string.IsNullOrWhiteSpace(row.Reference))
        .GroupBy(row => row.Reference, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.First().PaymentState, StringComparer.OrdinalIgnoreCase);

    public string PayRunCountDisplay => PayRunRows.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public string LatestPaymentDateDisplay => PayRunRows.FirstOrDefault()?.PaymentState ?? "No payment date";
}
