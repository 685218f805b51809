/*
 * Holds one document's draft share of a payment. The user toggles inclusion and types an amount,
 * and each change to either is reported through a callback supplied by the owner. Amount text is
 * parsed leniently, ignoring currency symbols and separators, and rounded to cents.
 * TryBuildCommand checks the draft against the outstanding balance and, when it passes, produces a
 * RecordPaymentAllocationCommand carrying the draft id and expected revision.
 */
using System.Globalization;
using System.Linq;
using Jalsavo.Application.Accounting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class DocumentPaymentAllocationDraftViewModel : ObservableObject
{
    private readonly Action _allocationChanged;

    public DocumentPaymentAllocationDraftViewModel(
        Guid draftId,
        int expectedRevision,
        string reference,
        string documentLabel,
        decimal outstandingAmount,
        bool isPrimary,
        string allocationAmount,
        Action allocationChanged)
    {
        DraftId = draftId;
        ExpectedRevision = expectedRevision;
        Reference = reference;
        DocumentLabel = documentLabel;
        OutstandingAmount = outstandingAmount;
        IsPrimary = isPrimary;
        // The backing fields are set directly so the generated change hooks, which call the
        // not-yet-assigned callback, do not fire during construction; only a primary document
        // starts included.
        _allocationAmount = allocationAmount;
        _isIncluded = isPrimary;
        _allocationChanged = allocationChanged;
    }

    public Guid DraftId { get; }
    public int ExpectedRevision { get; }
    public string Reference { get; }
    public string DocumentLabel { get; }
    public decimal OutstandingAmount { get; }
    public string OutstandingDisplay =>
        OutstandingAmount.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
    /// <summary>
    /// Blank or unparseable text reads as zero here instead of failing.
    /// </summary>
    public decimal AllocationAmountValue =>
        TryParseAmount(AllocationAmount, out var amount) ? amount : 0m;
    public bool IsPrimary { get; }

    /// <summary>
    /// The checks run in order: included, parseable, above zero, then not above OutstandingAmount.
    /// The first failure returns false with a message naming Reference, and command is left null.
    /// </summary>
    public bool TryBuildCommand(
        out RecordPaymentAllocationCommand command,
        out string error)
    {
        command = null!;
        error = string.Empty;
        if (!IsIncluded)
        {
            error = $"{Reference} is not included.";
            return false;
        }

        if (!TryParseAmount(AllocationAmount, out var amount))
        {
            error = $"{Reference} allocation must be a valid number.";
            return false;
        }

        if (amount <= 0)
        {
            error = $"{Reference} allocation must be greater than zero.";
            return false;
        }

        if (amount > OutstandingAmount)
        {
            error = $"{Reference} allocation cannot exceed {OutstandingDisplay}.";
            return false;
        }

        command = new RecordPaymentAllocationCommand(DraftId, ExpectedRevision, amount);
        return true;
    }

    private static bool TryParseAmount(string? value, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only digits, '-' and '.' are kept, so "$1,234.567" becomes "1234.567" and then rounds to
        // 1234.57; text with no digits leaves an empty string, which fails to parse.
        var normalized = new string(value.Where(character =>
                char.IsDigit(character) || character is '-' or '.')
            .ToArray());
        if (!decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount))
        {
            return false;
        }

        // Midpoints round away from zero, so 2.005 becomes 2.01 rather than 2.00.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    [ObservableProperty]
    private bool _isIncluded;

    [ObservableProperty]
    private string _allocationAmount = string.Empty;

    partial void OnIsIncludedChanged(bool value) => _allocationChanged();
    partial void OnAllocationAmountChanged(string value) => _allocationChanged();
}
