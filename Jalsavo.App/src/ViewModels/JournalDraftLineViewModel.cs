using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// One line of the manual journal editor. A line carries a debit or a credit; its signed amount is
/// debit minus credit, which is what the posted ledger line takes.
/// </summary>
public sealed partial class JournalDraftLineViewModel : ObservableObject
{
    [ObservableProperty] private int _lineNumber;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private InvoiceAccountOptionViewModel? _selectedAccount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignedAmountText))]
    private string _debitText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignedAmountText))]
    private string _creditText = string.Empty;

    public JournalDraftLineViewModel(int lineNumber, IReadOnlyList<InvoiceAccountOptionViewModel> accountOptions)
    {
        _lineNumber = lineNumber;
        AccountOptions = accountOptions;
    }

    public IReadOnlyList<InvoiceAccountOptionViewModel> AccountOptions { get; }

    public decimal Debit => Parse(DebitText);

    public decimal Credit => Parse(CreditText);

    public decimal SignedAmount => Debit - Credit;

    public string SignedAmountText => SignedAmount.ToString("N2", CultureInfo.InvariantCulture);

    private static decimal Parse(string? text) =>
        decimal.TryParse(text?.Replace("$", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;
}
