/*
 * Bundles what was read from one source file: its name and SHA-256 checksum, metadata, an optional
 * organisation, per-section summaries, snapshots, and the parsed reference and transaction lists.
 * Three totals are derived from those lists each time they are read.
 */
using System.Linq;

namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoImportResult(
    string SourceFileName,
    string SourceChecksumSha256,
    GardeVoMetadataRecord Metadata,
    XeroOrganisationRecord? Organisation,
    IReadOnlyDictionary<string, GardeVoSectionSummary> Sections,
    IReadOnlyList<SourceSnapshotRecord> SourceSnapshots,
    IReadOnlyList<GardeVoAccountRecord> Accounts,
    IReadOnlyList<GardeVoContactRecord> Contacts,
    IReadOnlyList<GardeVoCurrencyRecord> Currencies,
    IReadOnlyList<GardeVoItemRecord> Items,
    IReadOnlyList<GardeVoTaxRateRecord> TaxRates,
    IReadOnlyList<GardeVoTrackingCategoryRecord> TrackingCategories,
    IReadOnlyList<GardeVoInvoiceRecord> Invoices,
    IReadOnlyList<GardeVoCreditNoteRecord> CreditNotes,
    IReadOnlyList<GardeVoBankTransactionRecord> BankTransactions,
    IReadOnlyList<GardeVoPaymentRecord> Payments,
    IReadOnlyList<GardeVoManualJournalRecord> ManualJournals,
    IReadOnlyList<GardeVoJournalRecord> Journals)
{
    /// <summary>
    /// Adds the sizes of the six reference lists and counts the organisation as one more record
    /// when present; for example, 3 accounts, 2 contacts, empty other lists and an organisation
    /// give 6.
    /// </summary>
    public int ImportedReferenceRecordCount =>
        Accounts.Count
        + Contacts.Count
        + Currencies.Count
        + Items.Count
        + TaxRates.Count
        + TrackingCategories.Count
        + (Organisation is null ? 0 : 1);

    /// <summary>
    /// Counts one per transaction record; journal lines are not included here and are summed
    /// separately below.
    /// </summary>
    public int ImportedTransactionRecordCount =>
        Invoices.Count
        + CreditNotes.Count
        + BankTransactions.Count
        + Payments.Count
        + ManualJournals.Count
        + Journals.Count;

    /// <summary>
    /// Totals the line counts of every journal, so two journals with 3 and 4 lines give 7, and an
    /// empty journal list gives 0.
    /// </summary>
    public int ImportedJournalLineCount => Journals.Sum(journal => journal.Lines.Count);
}
