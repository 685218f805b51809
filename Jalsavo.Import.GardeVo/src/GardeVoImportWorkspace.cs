/*
 * Merges successive import results into per-type dictionaries keyed by source key, so importing
 * the same record again replaces it rather than duplicating it. Apply sends each list of a result
 * through Upsert into its matching dictionary, and the count properties report how many distinct
 * keys each dictionary holds. When results overlap, the last one applied wins for a repeated key,
 * and entries are never removed.
 */
namespace Jalsavo.Import.GardeVo;

public sealed class GardeVoImportWorkspace
{
    /// <summary>
    /// Every dictionary compares keys ordinally, so keys differing only in letter case are kept as
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, SourceSnapshotRecord> _sourceSnapshots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoAccountRecord> _accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoContactRecord> _contacts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoCurrencyRecord> _currencies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoItemRecord> _items = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoTaxRateRecord> _taxRates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoTrackingCategoryRecord> _trackingCategories = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoInvoiceRecord> _invoices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoCreditNoteRecord> _creditNotes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoBankTransactionRecord> _bankTransactions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoPaymentRecord> _payments = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoManualJournalRecord> _manualJournals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardeVoJournalRecord> _journals = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the list-valued parts of the result are merged; its metadata, organisation, section
    /// summaries and file checksum are not stored in the workspace.
    /// </summary>
    public void Apply(GardeVoImportResult importResult)
    {
        // Snapshot keys combine section name and source key, so a section "Invoices" with key "A1"
        // gives "Invoices:A1" and does not collide with "A1" from another section.
        Upsert(_sourceSnapshots, importResult.SourceSnapshots, snapshot => $"{snapshot.SectionName}:{snapshot.SourceKey}");
        Upsert(_accounts, importResult.Accounts, record => record.SourceKey);
        Upsert(_contacts, importResult.Contacts, record => record.SourceKey);
        Upsert(_currencies, importResult.Currencies, record => record.SourceKey);
        Upsert(_items, importResult.Items, record => record.SourceKey);
        Upsert(_taxRates, importResult.TaxRates, record => record.SourceKey);
        Upsert(_trackingCategories, importResult.TrackingCategories, record => record.SourceKey);
        Upsert(_invoices, importResult.Invoices, record => record.SourceKey);
        Upsert(_creditNotes, importResult.CreditNotes, record => record.SourceKey);
        Upsert(_bankTransactions, importResult.BankTransactions, record => record.SourceKey);
        Upsert(_payments, importResult.Payments, record => record.SourceKey);
        Upsert(_manualJournals, importResult.ManualJournals, record => record.SourceKey);
        Upsert(_journals, importResult.Journals, record => record.SourceKey);
    }

    /// <summary>
    /// These reflect distinct keys across all applied results, so they can be lower than the summed
    /// list sizes of those results.
    /// </summary>
    public int SourceSnapshotCount => _sourceSnapshots.Count;
    public int AccountCount => _accounts.Count;
    public int ContactCount => _contacts.Count;
    public int CurrencyCount => _currencies.Count;
    public int ItemCount => _items.Count;
    public int TaxRateCount => _taxRates.Count;
    public int TrackingCategoryCount => _trackingCategories.Count;
    public int InvoiceCount => _invoices.Count;
    public int CreditNoteCount => _creditNotes.Count;
    public int BankTransactionCount => _bankTransactions.Count;
    public int PaymentCount => _payments.Count;
    public int ManualJournalCount => _manualJournals.Count;
    public int JournalCount => _journals.Count;

    /// <summary>
    /// Writes through the indexer, so an existing key is overwritten instead of throwing as Add
    /// would; within a single list, a repeated key keeps the later record.
    /// </summary>
    private static void Upsert<T>(IDictionary<string, T> target, IEnumerable<T> records, Func<T, string> keySelector)
    {
        foreach (var record in records)
        {
            target[keySelector(record)] = record;
        }
    }
}
