/*
 * Turns an import result into display-ready source documents, held in dictionaries keyed by
 * reference: one builder for bank transactions and one for contacts. Each builder first indexes
 * the related records (contacts, accounts, invoices, payments) by id or code. It then maps every
 * record through formatting helpers such as SafeText, DisplayStatus and Money. Each builder works
 * only from the result passed in, and the two share no state.
 */
using Jalsavo.Import.GardeVo;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    public static Dictionary<string, BankTransactionSourceDocumentViewModel> BuildBankTransactionSourceDocuments(GardeVoImportResult result)
    {
        // Contacts with the same Xero id keep only the first one's name, so ToDictionary cannot
        // meet a duplicate key. Contacts without a Xero id are left out of this index.
        var contactsById = result.Contacts
            .Where(contact => contact.XeroId is not null)
            .GroupBy(contact => contact.XeroId!.Value)
            .ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Unknown contact"));
        // The display is the code, then the name, trimmed so that a blank name leaves no trailing
        // space.
        var accountsById = result.Accounts
            .Where(account => account.XeroId is not null)
            .GroupBy(account => account.XeroId!.Value)
            .ToDictionary(group => group.Key, group => $"{SafeText(group.First().Code, "Account")} {SafeText(group.First().Name, string.Empty)}".Trim());
        // Codes are grouped case-insensitively, so "abc" and "ABC" share one entry, and the key
        // keeps the first spelling seen. The value reads like "200 - Sales".
        var accountsByCode = result.Accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Code))
            .GroupBy(account => account.Code!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => $"{group.Key} - {SafeText(group.First().Name, "Account")}", StringComparer.OrdinalIgnoreCase);

        // Transactions whose references differ only in case, or match exactly, collapse to the
        // first record. The dictionary uses the same case-insensitive comparer, so lookups by
        // reference ignore case too.
        return result.BankTransactions
            .GroupBy(transaction => DocumentReference("BANK", transaction.Reference, transaction.GardeVoId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => ToBankTransactionSourceDocument(group.First(), contactsById, accountsById, accountsByCode),
                StringComparer.OrdinalIgnoreCase);
    }

    private static BankTransactionSourceDocumentViewModel ToBankTransactionSourceDocument(
        GardeVoBankTransactionRecord transaction,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<Guid, string> accountsById,
        IReadOnlyDictionary<string, string> accountsByCode)
    {
        // This is the same reference expression used for the dictionary key, so each document's
        // reference matches the key it is stored under.
        var reference = DocumentReference("BANK", transaction.Reference, transaction.GardeVoId);
        // There are three outcomes: a null id gives "No bank account", an id missing from the
        // account index gives "Unknown bank account", and otherwise the account's code and name
        // are shown.
        var bankAccountDisplay = transaction.BankAccountId is null
            ? "No bank account"
            : accountsById.GetValueOrDefault(transaction.BankAccountId.Value, "Unknown bank account");
        var sourceId = transaction.XeroId?.ToString("D") ?? "No Xero ID";
        var contact = ContactName(transaction.ContactId, contactsById);
        var type = SafeText(transaction.Type, "Bank transaction");
        // A reconciled flag overrides the status text. Otherwise this column repeats the display
        // status passed just after it.
        var reconciliationStatus = transaction.IsReconciled ? "Reconciled" : DisplayStatus(transaction.Status);

        return new BankTransactionSourceDocumentViewModel(
            reference,
            transaction.SourceKey,
            sourceId,
            contact,
            bankAccountDisplay,
            type,
            reconciliationStatus,
            DisplayStatus(transaction.Status),
            "None",
            transaction.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No source date",
            transaction.IsReconciled ? "Reconciled in source" : "Not reconciled in source",
            SafeText(transaction.CurrencyCode, "AUD"),
            Money(transaction.SubTotal, transaction.CurrencyCode),
            Money(transaction.TotalTax, transaction.CurrencyCode),
            Money(transaction.Total, transaction.CurrencyCode),
            transaction.Lines.Count,
            new ObservableCollection<BankTransactionSourceLineViewModel>(transaction.Lines.Select((line, index) =>
            {
                // A blank code becomes "Unmapped" and a known code uses the indexed display. An
                // unknown code such as "999" falls back to "999 - Account". The raw code is also
                // passed as the last argument.
                var accountCode = SafeText(line.AccountCode, string.Empty);
                // Line numbers are 1-based from the Select index. A null quantity shows as "0",
                // and "0.####" turns 2.5000 into "2.5". Every line's amounts are formatted with
                // the parent transaction's currency.
                return new BankTransactionSourceLineViewModel(
                    (index + 1).ToString(CultureInfo.InvariantCulture),
                    SafeText(line.Description, "Source bank transaction line"),
                    string.IsNullOrWhiteSpace(accountCode) ? "Unmapped" : accountsByCode.GetValueOrDefault(accountCode, $"{accountCode} - Account"),
                    SafeText(line.ItemCode, string.Empty),
                    (line.Quantity ?? 0m).ToString("0.####", CultureInfo.InvariantCulture),
                    Money(line.UnitAmount, transaction.CurrencyCode),
                    SafeText(line.TaxType, "No tax"),
                    Money(line.TaxAmount, transaction.CurrencyCode),
                    Money(line.LineAmount, transaction.CurrencyCode),
                    SafeText(line.TrackingOption1Name, "-"),
                    accountCode);
            })),
            transaction.RawXml);
    }

    /// <summary>
    /// Builds one contact document per contact, keyed by ContactReference and created in name
    /// order. It adds receivable and payable totals, addresses and last-activity labels taken from
    /// invoices and payments. The default comparer is case-sensitive, so two contacts with an
    /// identical reference would make ToDictionary throw.
    /// </summary>
    public static Dictionary<string, ContactSourceDocumentViewModel> BuildContactSourceDocuments(GardeVoImportResult result)
    {
        // This payment index feeds Settlement, which works out each invoice's paid and due
        // amounts.
        var paymentsByInvoiceId = BuildAuthorisedPaymentsByInvoiceId(result.Payments);
        // Invoices without a contact are dropped, and the rest are grouped under the contact's
        // Xero id.
        var invoicesByContact = result.Invoices
            .Where(invoice => invoice.ContactId is not null)
            .GroupBy(invoice => invoice.ContactId!.Value)
            .ToDictionary(group => group.Key, group => group.ToArray());

        return result.Contacts
            .OrderBy(contact => SafeText(contact.Name, "Unnamed contact"), StringComparer.OrdinalIgnoreCase)
            .ThenBy(contact => ContactReference(contact), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                contact => ContactReference(contact),
                contact =>
                {
                    // A contact with no Xero id, or with no invoices, gets an empty array, so all
                    // its counts and sums come out as zero.
                    var contactInvoices = contact.XeroId is null
                        ? []
                        : invoicesByContact.GetValueOrDefault(contact.XeroId.Value) ?? [];
                    // Types are matched case-insensitively. An invoice of any other type is
                    // counted in neither group, but its date still feeds the transaction dates.
                    var receivables = contactInvoices.Where(invoice => string.Equals(invoice.Type, "ACCREC", StringComparison.OrdinalIgnoreCase)).ToArray();
                    var payables = contactInvoices.Where(invoice => string.Equals(invoice.Type, "ACCPAY", StringComparison.OrdinalIgnoreCase)).ToArray();
                    var receivableSettlements = receivables.Select(invoice => Settlement(invoice, paymentsByInvoiceId)).ToArray();
                    var payableSettlements = payables.Select(invoice => Settlement(invoice, paymentsByInvoiceId)).ToArray();
                    var rawXml = contact.RawXml;
                    // Address parts are read from the contact's raw XML in the order listed.
                    var postalAddress = JoinXmlAddress(rawXml, ["PostalAddressLine1", "PostalAddressLine2", "PostalAddressLine3", "PostalAddressLine4", "PostalCity", "PostalRegion", "PostalPostalCode"]);
                    var physicalAddress = JoinXmlAddress(rawXml, ["PhysicalAddressLine1", "PhysicalAddressLine2", "PhysicalAddressLine3", "PhysicalAddressLine4", "PhysicalCity", "PhysicalRegion", "PhysicalPostalCode"]);
                    // This scans every payment in the result, not the authorised index, and
                    // excludes DELETED payments and those without a date. The query is lazy and
                    // runs once, when the transaction dates are materialised below.
                    var paymentDates = contactInvoices
                        .Where(invoice => invoice.XeroId is not null)
                        .SelectMany(invoice => result.Payments
                            .Where(payment => payment.InvoiceId == invoice.XeroId && payment.Date is not null && !string.Equals(payment.Status, "DELETED", StringComparison.OrdinalIgnoreCase))
                            .Select(payment => payment.Date!.Value));
                    // For example, an invoice dated 1 March with a payment on 15 March contributes
                    // both dates to this array.
                    var transactionDates = contactInvoices
                        .Where(invoice => invoice.Date is not null)
                        .Select(invoice => invoice.Date!.Value)
                        .Concat(paymentDates)
                        .ToArray();

                    // The outstanding counts include only settlements with AmountDue above zero.
                    // Totals treat a null invoice Total as 0.
                    return new ContactSourceDocumentViewModel(
                        ContactReference(contact),
                        contact.SourceKey,
                        contact.XeroId,
                        contact.GardeVoId,
                        SafeText(contact.Name, "Unnamed contact"),
                        ContactType(contact),
                        DisplayStatus(contact.Status),
                        SafeText(contact.DefaultCurrency, "AUD"),
                        FirstXmlText(rawXml, ["EmailAddress", "Email"], "No email in source"),
                        FirstXmlText(rawXml, ["PhoneNumber", "Phone", "DefaultPhone"], "No phone in source"),
                        FirstXmlText(rawXml, ["TaxNumber", "TaxNumber1", "ABN"], "No tax number in source"),
                        postalAddress,
                        physicalAddress,
                        ContactLocation(rawXml, physicalAddress, postalAddress),
                        RelationshipSinceLabel("Customer", receivables),
                        RelationshipSinceLabel("Supplier", payables),
                        LastTransactionLabel(transactionDates),
                        LastTransactionDetail(receivables, payables, transactionDates),
                        contact.IsCustomer,
                        contact.IsSupplier,
                        receivables.Length,
                        receivableSettlements.Count(settlement => settlement.AmountDue > 0m),
                        receivableSettlements.Sum(settlement => settlement.AmountDue),
                        receivables.Sum(invoice => invoice.Total ?? 0m),
                        receivableSettlements.Sum(settlement => settlement.AmountPaid),
                        payables.Length,
                        payableSettlements.Count(settlement => settlement.AmountDue > 0m),
                        payableSettlements.Sum(settlement => settlement.AmountDue),
                        payables.Sum(invoice => invoice.Total ?? 0m),
                        payableSettlements.Sum(settlement => settlement.AmountPaid),
                        contact.RawXml);
                });
    }
}
