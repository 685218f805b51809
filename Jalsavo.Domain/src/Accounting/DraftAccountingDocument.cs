/*
 * Holds one accounting document's lines and status and guards every change to them. Each public
 * method first checks the current status against an allowed list, throwing
 * InvalidOperationException if it is not there. It then updates status, UpdatedAtUtc and Revision
 * through MoveTo and Touch. Totals are summed from the lines and rounded to four places on each
 * read. The credited and written-off amounts are private fields that only ApplyAdjustedSettlement
 * sets, and both settlement methods subtract them from the gross total.
 */
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Accounting;

/// <summary>
/// A local sales invoice, purchase bill or manual journal, from its first draft until it is
/// posted and settled, credited, written off or voided. Status is kept as text ("Draft",
/// "Submitted", "Authorised", "Archived", "Posted", "Sent", "PartPaid", "Paid", "PartSettled",
/// "Credited", "WrittenOff", "Voided"). Every change raises Revision by one.
/// </summary>
public sealed class DraftAccountingDocument
{
    /// <summary>
    /// Update replaces this list as a whole; it is never edited item by item.
    /// </summary>
    private List<DraftAccountingDocumentLine> _lines;
    /// <summary>
    /// Totals from the last adjusted settlement, both starting at zero. The stored write-off total
    /// is compared with the new one to tell whether a write-off cleared the document.
    /// </summary>
    private decimal _creditedAmount;
    private decimal _writtenOffAmount;

    private DraftAccountingDocument(
        DraftAccountingDocumentId id,
        OrganisationId organisationId,
        AccountingDocumentType documentType,
        ContactId? contactId,
        string? reference,
        string? documentNumber,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        int revision,
        DateTime createdAtUtc,
        DateTime updatedAtUtc,
        DateOnly? transactionDate,
        DateOnly? dueDate,
        string status)
    {
        Id = id;
        OrganisationId = organisationId;
        DocumentType = documentType;
        ContactId = contactId;
        Reference = NormalizeOptional(reference);
        DocumentNumber = NormalizeOptional(documentNumber);
        // The code is passed through Money, and the CurrencyCode that Money reports is kept
        // instead of the raw argument.
        CurrencyCode = new Money(0m, currencyCode).CurrencyCode;
        _lines = NormalizeLines(lines);
        Revision = revision;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
        TransactionDate = transactionDate;
        DueDate = dueDate;
        Status = status;
    }

    public DraftAccountingDocumentId Id { get; }

    public OrganisationId OrganisationId { get; }

    public AccountingDocumentType DocumentType { get; }

    public ContactId? ContactId { get; private set; }

    public string Status { get; private set; }

    public string? Reference { get; private set; }

    /// <summary>
    /// Null until the document is authorised or posted.
    /// </summary>
    public string? DocumentNumber { get; private set; }

    public string CurrencyCode { get; private set; }

    public DateOnly? TransactionDate { get; private set; }

    public DateOnly? DueDate { get; private set; }

    public IReadOnlyList<DraftAccountingDocumentLine> Lines => _lines;

    /// <summary>
    /// Each total sums the unrounded line amounts and rounds once. For example, two lines of
    /// 0.33333 give 0.6667, whereas rounding each line first would give 0.6666.
    /// </summary>
    public decimal NetTotal => RoundMoney(_lines.Sum(line => line.NetAmount));

    public decimal TaxTotal => RoundMoney(_lines.Sum(line => line.TaxAmount));

    public decimal GrossTotal => RoundMoney(_lines.Sum(line => line.GrossAmount));

    public int Revision { get; private set; }

    public DateTime CreatedAtUtc { get; }

    public DateTime UpdatedAtUtc { get; private set; }

    /// <summary>
    /// A new document gets a fresh id, revision 1, status Draft, no document number, and the same
    /// created and updated time.
    /// </summary>
    public static DraftAccountingDocument Create(
        OrganisationId organisationId,
        AccountingDocumentType documentType,
        ContactId? contactId,
        string? reference,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        DateTime createdAtUtc,
        DateOnly? transactionDate = null,
        DateOnly? dueDate = null) =>
        new(
            DraftAccountingDocumentId.New(),
            organisationId,
            documentType,
            contactId,
            reference,
            null,
            currencyCode,
            lines,
            1,
            createdAtUtc,
            createdAtUtc,
            transactionDate,
            dueDate,
            "Draft");

    /// <summary>
    /// Rebuilds a stored document with its own id, revision, number and status. Its lines still go
    /// through NormalizeLines, so stored lines that are empty or lack account codes throw here too.
    /// </summary>
    public static DraftAccountingDocument Rehydrate(
        DraftAccountingDocumentId id,
        OrganisationId organisationId,
        AccountingDocumentType documentType,
        ContactId? contactId,
        string? reference,
        string? documentNumber,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        int revision,
        DateTime createdAtUtc,
        DateTime updatedAtUtc,
        DateOnly? transactionDate,
        DateOnly? dueDate,
        string status) =>
        new(
            id,
            organisationId,
            documentType,
            contactId,
            reference,
            documentNumber,
            currencyCode,
            lines,
            revision,
            createdAtUtc,
            updatedAtUtc,
            transactionDate,
            dueDate,
            status);

    /// <summary>
    /// Replaces contact, reference, currency, dates and lines. Allowed until the document is
    /// posted or archived.
    /// </summary>
    public void Update(
        ContactId? contactId,
        string? reference,
        string currencyCode,
        IEnumerable<DraftAccountingDocumentLine> lines,
        DateTime updatedAtUtc,
        DateOnly? transactionDate = null,
        DateOnly? dueDate = null)
    {
        // The status is checked first, then the currency is normalised into a local variable, then
        // the lines are normalised. A bad status, currency or set of lines therefore throws before
        // any field changes.
        EnsureStatus("be updated", "Draft", "Submitted", "Authorised");
        var normalizedCurrencyCode = new Money(0m, currencyCode).CurrencyCode;
        _lines = NormalizeLines(lines);
        ContactId = contactId;
        Reference = NormalizeOptional(reference);
        CurrencyCode = normalizedCurrencyCode;
        TransactionDate = transactionDate;
        DueDate = dueDate;
        Touch(updatedAtUtc);
    }

    public void Submit(DateTime updatedAtUtc)
    {
        EnsureStatus("be submitted", "Draft");
        MoveTo("Submitted", updatedAtUtc);
    }

    public void Authorise(string documentNumber, DateTime updatedAtUtc)
    {
        EnsureStatus("be authorised", "Draft", "Submitted");
        // A blank or whitespace-only number becomes null and throws. Otherwise the trimmed number
        // is kept.
        DocumentNumber = NormalizeOptional(documentNumber)
            ?? throw new ArgumentException("Document number is required.", nameof(documentNumber));
        MoveTo("Authorised", updatedAtUtc);
    }

    public void MarkSent(DateTime updatedAtUtc)
    {
        EnsureStatus("be marked sent", "Posted");
        MoveTo("Sent", updatedAtUtc);
    }

    public void Archive(DateTime updatedAtUtc)
    {
        EnsureStatus("be archived", "Draft", "Submitted", "Authorised");
        MoveTo("Archived", updatedAtUtc);
    }

    public void MarkPosted(DateTime postedAtUtc, string documentNumber)
    {
        // A Draft or Submitted document can be posted without being authorised first. The number
        // passed here replaces any number set at authorisation.
        EnsureStatus("be posted", "Draft", "Submitted", "Authorised");
        DocumentNumber = NormalizeOptional(documentNumber)
            ?? throw new ArgumentException("Document number is required.", nameof(documentNumber));
        MoveTo("Posted", postedAtUtc);
    }

    /// <summary>
    /// Only a posted document with nothing paid, credited or written off can be voided.
    /// </summary>
    public void MarkVoided(DateTime updatedAtUtc)
    {
        // Only the status is checked. Once a settlement moves the document to PartPaid or any
        // later status, it can no longer be voided.
        EnsureStatus("be voided", "Posted", "Sent");
        MoveTo("Voided", updatedAtUtc);
    }

    /// <summary>
    /// Records the total paid so far: Paid once nothing is left due, PartPaid while something is.
    /// </summary>
    public void ApplySettlement(decimal paidAmount, DateTime updatedAtUtc)
    {
        EnsureStatus("take a payment", "Posted", "Sent", "PartPaid");
        // paidAmount is the total paid so far, not this one payment, and earlier credits and
        // write-offs are also subtracted. For example, gross 100, credited 20 and cumulative paid
        // 80 leave 0, giving Paid. A zero payment with something still due keeps the current
        // status, though Revision still rises.
        var dueAmount = RoundMoney(GrossTotal - paidAmount - _creditedAmount - _writtenOffAmount);
        MoveTo(dueAmount <= 0m ? "Paid" : paidAmount > 0m ? "PartPaid" : Status, updatedAtUtc);
    }

    /// <summary>
    /// Records totals after a credit note or write-off. A cleared document takes the status of the
    /// adjustment that cleared it; one still due is PartPaid if anything was paid, else PartSettled.
    /// </summary>
    public void ApplyAdjustedSettlement(decimal paidAmount, decimal creditedAmount, decimal writtenOffAmount, DateTime updatedAtUtc)
    {
        EnsureStatus("be credited or written off", "Posted", "Sent", "PartPaid", "PartSettled");
        var dueAmount = RoundMoney(GrossTotal - paidAmount - creditedAmount - writtenOffAmount);
        // A cleared document is WrittenOff only if this call raised the write-off total above the
        // stored one. For example, gross 100, paid 0, credited 60 and written off 40, with 0
        // stored, gives WrittenOff; the same totals with 40 already stored give Credited.
        var status = dueAmount <= 0m
            ? writtenOffAmount > _writtenOffAmount ? "WrittenOff" : "Credited"
            : paidAmount > 0m ? "PartPaid" : "PartSettled";
        // The new totals are stored only after the status is decided, because that decision
        // compares against the previous write-off total.
        _creditedAmount = creditedAmount;
        _writtenOffAmount = writtenOffAmount;
        MoveTo(status, updatedAtUtc);
    }

    private void MoveTo(string status, DateTime updatedAtUtc)
    {
        Status = status;
        Touch(updatedAtUtc);
    }

    private void EnsureStatus(string action, params string[] allowedFrom)
    {
        // The status must match one of the allowed names exactly, case included. The error message
        // names the document type and the current status.
        if (!allowedFrom.Contains(Status, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"A {DocumentType} in status {Status} cannot {action}.");
        }
    }

    private void Touch(DateTime updatedAtUtc)
    {
        UpdatedAtUtc = updatedAtUtc;
        // MoveTo also ends here, so a status change and a data edit each raise Revision by one and
        // set the same update time.
        Revision++;
    }

    private static List<DraftAccountingDocumentLine> NormalizeLines(IEnumerable<DraftAccountingDocumentLine> lines)
    {
        // The sequence is turned into a list once, so both checks and the stored list see the same
        // items even if the input is lazy.
        var normalizedLines = lines.ToList();
        if (normalizedLines.Count == 0)
        {
            throw new ArgumentException("At least one document line is required.", nameof(lines));
        }

        // Only account codes are checked here. Amounts and tax are taken as each line holds them.
        if (normalizedLines.Any(line => string.IsNullOrWhiteSpace(line.AccountCode)))
        {
            throw new ArgumentException("Every document line needs an account code.", nameof(lines));
        }

        return normalizedLines;
    }

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Rounds to four places with midpoints away from zero; for example, 1.00005 becomes 1.0001 and
    /// -1.00005 becomes -1.0001.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 4, MidpointRounding.AwayFromZero);
}
