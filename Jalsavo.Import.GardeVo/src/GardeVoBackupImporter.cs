/*
 * Reads a backup XML export in one forward pass and builds an import result from it: a summary per
 * section, a raw snapshot of every record, and typed record lists. The path overload hashes the
 * file, rewinds it and hands off to the stream overload. The stream overload treats depth-1
 * elements as sections and depth-2 elements as records, except for two sections that are each read
 * whole as a single record. Each record is loaded as an XElement, given a source key by
 * CreateSnapshot, counted in its section's mutable summary and passed to a section-specific
 * parser. The parsers are built on the Read* helpers, which return null rather than throw on
 * missing or malformed values.
 */
namespace Jalsavo.Import.GardeVo;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Holds no instance state: every import builds its own collections, and calls share only the
/// read-only field-name array.
/// </summary>
public sealed class GardeVoBackupImporter
{
    /// <summary>
    /// Hashes the whole file first, then rewinds to position 0 so the parse starts at the first
    /// byte; without the rewind the reader would see an exhausted stream. Only the file name,
    /// without its directory, is passed on.
    /// </summary>
    public async Task<GardeVoImportResult> ImportAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only paths are rejected before any file access.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Import file path is required.", nameof(filePath));
        }

        // The file stream stays open until the inner import has been awaited, because that await
        // happens inside this scope.
        await using var stream = File.OpenRead(filePath);
        var checksum = await ComputeSha256Async(stream, cancellationToken).ConfigureAwait(false);
        stream.Position = 0;

        return await ImportAsync(
                stream,
                Path.GetFileName(filePath),
                checksum,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The checksum is copied into the result as given and is not checked against the stream.
    /// Cancellation is checked once per node and again before each element is loaded, so a
    /// signalled token throws OperationCanceledException partway through the parse.
    /// </summary>
    public async Task<GardeVoImportResult> ImportAsync(
        Stream stream,
        string sourceFileName,
        string sourceChecksumSha256,
        CancellationToken cancellationToken = default)
    {
        // Every catalog section is seeded up front so the result lists it even when the file never
        // contains it; such entries report WasPresent false and zero records.
        var sections = GardeVoBackupSectionCatalog.KnownSections
            .ToDictionary(
                pair => pair.Key,
                pair => new MutableSectionSummary(
                    pair.Key,
                    isKnown: true,
                    expectedRecordElementName: pair.Value));
        // Snapshots gather every record of every section, unknown sections included, in document
        // order; the typed lists below receive only records of the sections named in the record
        // switch.
        var sourceSnapshots = new List<SourceSnapshotRecord>();
        var accounts = new List<GardeVoAccountRecord>();
        var contacts = new List<GardeVoContactRecord>();
        var currencies = new List<GardeVoCurrencyRecord>();
        var items = new List<GardeVoItemRecord>();
        var taxRates = new List<GardeVoTaxRateRecord>();
        var trackingCategories = new List<GardeVoTrackingCategoryRecord>();
        var invoices = new List<GardeVoInvoiceRecord>();
        var creditNotes = new List<GardeVoCreditNoteRecord>();
        var bankTransactions = new List<GardeVoBankTransactionRecord>();
        var payments = new List<GardeVoPaymentRecord>();
        var manualJournals = new List<GardeVoManualJournalRecord>();
        var journals = new List<GardeVoJournalRecord>();
        // Single-record sections: if one appears more than once, the last occurrence wins while
        // its record count keeps growing.
        GardeVoMetadataRecord? metadata = null;
        XeroOrganisationRecord? organisation = null;

        // With DTD processing prohibited, a DOCTYPE makes the reader throw an XmlException.
        // Comments and processing instructions never surface as nodes. Async must be true because
        // the loop calls ReadAsync.
        var readerSettings = new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };

        using var reader = XmlReader.Create(stream, readerSettings);
        // Name of the most recent depth-1 element; every depth-2 element that follows is
        // attributed to it.
        var currentSectionName = string.Empty;
        // XNode.ReadFrom leaves the reader on the node after the element it consumed. When that
        // node is already the next sibling element, calling Read again would skip it, so readNext
        // is cleared and the loop condition reuses the current node instead of advancing.
        var readNext = true;

        while (!readNext || await reader.ReadAsync().ConfigureAwait(false))
        {
            readNext = true;
            cancellationToken.ThrowIfCancellationRequested();

            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // Depth 0 is the root, depth-1 children are sections and depth-2 children are records.
            // Deeper elements never reach this loop because ReadElement consumes each record's
            // subtree whole.
            if (reader.Depth == 1)
            {
                currentSectionName = reader.LocalName;
                var section = GetOrAddSection(sections, currentSectionName);
                section.WasPresent = true;
                // Only a self-closing section is flagged here. A section with open and close tags
                // but no records is caught later by the zero-count rule in ToSummary. If a section
                // name repeats, the flag reflects its latest occurrence.
                section.IsEmpty = reader.IsEmptyElement;

                // A self-closing element has no children and no end tag, so reading on moves
                // straight to the next sibling.
                if (reader.IsEmptyElement)
                {
                    continue;
                }

                // These two sections count as one record each: the whole section element, not its
                // children, is parsed and snapshotted. All other sections fall through, and the
                // loop then descends into their children.
                switch (currentSectionName)
                {
                    case "GardeVoMetadata":
                    {
                        // Consumes the section element up to and including its end tag, so the
                        // loop never sees its children.
                        var element = ReadElement(reader, cancellationToken);
                        readNext = reader.NodeType != XmlNodeType.Element;
                        var rawXml = ToRawXml(element);
                        metadata = ParseMetadata(element);
                        sourceSnapshots.Add(CreateSnapshot(currentSectionName, element, rawXml));
                        // Each occurrence of a single-record section adds exactly one record.
                        section.RecordCount++;
                        continue;
                    }
                    case "XeroOrganisation":
                    {
                        var element = ReadElement(reader, cancellationToken);
                        readNext = reader.NodeType != XmlNodeType.Element;
                        var rawXml = ToRawXml(element);
                        organisation = ParseOrganisation(element, rawXml);
                        sourceSnapshots.Add(CreateSnapshot(currentSectionName, element, rawXml));
                        section.RecordCount++;
                        continue;
                    }
                }

                // For list sections, the loop goes on to read the section's children, each of
                // which arrives at depth 2.
                continue;
            }

            // Elements at other depths, or any element met before a section has been seen, are
            // skipped.
            if (reader.Depth != 2 || string.IsNullOrEmpty(currentSectionName))
            {
                continue;
            }

            // Unknown sections get a summary on first sight, so their records are still counted
            // and snapshotted even though no parser below handles them.
            var sectionSummary = GetOrAddSection(sections, currentSectionName);
            // Loads the whole record subtree, so nested line items are never visited by the loop
            // itself.
            var recordElement = ReadElement(reader, cancellationToken);
            readNext = reader.NodeType != XmlNodeType.Element;
            var recordRawXml = ToRawXml(recordElement);
            var snapshot = CreateSnapshot(currentSectionName, recordElement, recordRawXml);
            sourceSnapshots.Add(snapshot);
            sectionSummary.RecordCount++;
            sectionSummary.IsEmpty = false;

            // The typed record carries the same source key as its snapshot, so the two can be
            // matched. Sections not listed here produce snapshots only.
            switch (currentSectionName)
            {
                case "Accounts":
                    accounts.Add(ParseAccount(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Contacts":
                    contacts.Add(ParseContact(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Currencies":
                    currencies.Add(ParseCurrency(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Items":
                    items.Add(ParseItem(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "TaxRates":
                    taxRates.Add(ParseTaxRate(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "TrackingCategories":
                    trackingCategories.Add(ParseTrackingCategory(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Invoices":
                    invoices.Add(ParseInvoice(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "CreditNotes":
                    creditNotes.Add(ParseCreditNote(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "BankTransactions":
                    bankTransactions.Add(ParseBankTransaction(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Payments":
                    payments.Add(ParsePayment(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "ManualJournals":
                    manualJournals.Add(ParseManualJournal(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
                case "Journals":
                    journals.Add(ParseJournal(recordElement, snapshot.SourceKey, recordRawXml));
                    break;
            }
        }

        // Section summaries are frozen into immutable values here; the record lists are passed on
        // as built, in document order.
        return new GardeVoImportResult(
            sourceFileName,
            sourceChecksumSha256,
            metadata,
            organisation,
            sections.ToDictionary(pair => pair.Key, pair => pair.Value.ToSummary()),
            sourceSnapshots,
            accounts,
            contacts,
            currencies,
            items,
            taxRates,
            trackingCategories,
            invoices,
            creditNotes,
            bankTransactions,
            payments,
            manualJournals,
            journals);
    }

    /// <summary>
    /// The lookup is case-sensitive and ordinal, because the dictionary is built with the default
    /// string comparer. A section named accounts is therefore a new unknown section alongside
    /// Accounts.
    /// </summary>
    private static MutableSectionSummary GetOrAddSection(
        IDictionary<string, MutableSectionSummary> sections,
        string sectionName)
    {
        if (sections.TryGetValue(sectionName, out var section))
        {
            return section;
        }

        section = new MutableSectionSummary(sectionName, isKnown: false, expectedRecordElementName: null);
        sections.Add(sectionName, section);
        return section;
    }

    /// <summary>
    /// XNode.ReadFrom returns the element with its full subtree and leaves the reader on the
    /// following node. The cast holds because callers only call this while the reader is on an
    /// element node.
    /// </summary>
    private static XElement ReadElement(XmlReader reader, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return (XElement)XNode.ReadFrom(reader);
    }

    /// <summary>
    /// Serialising without added indentation means the same element always yields the same string,
    /// and so the same StableHash.
    /// </summary>
    private static string ToRawXml(XElement element) =>
        element.ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// The source key prefers a GUID, then the local integer Id, then a hash of the raw XML. For
    /// example, a record with Id 42 and no GUID in section Accounts gets "gardevo:Accounts:42".
    /// Identical raw records without IDs in one section share a key.
    /// </summary>
    private static SourceSnapshotRecord CreateSnapshot(
        string sectionName,
        XElement element,
        string rawXml)
    {
        // Only a plain integer Id counts here; non-numeric Id text is ignored.
        var localId = ReadInt(element, "Id");
        // A record's own ID field from the stable list outranks the IDs of records it refers to.
        var ownIdFieldNames = StableSourceGuidFieldNames.Where(name => name.Equals(element.Name.LocalName + "Id", StringComparison.OrdinalIgnoreCase));
        // The search order is XeroId, then TenantId, then the record's own ID field, then every
        // field of the stable list in list order. For an element named Item, both ItemId and
        // ItemID qualify as own ID fields. The last step takes the first parseable GUID in list
        // order, which may be stored under another record type's ID name, such as ContactID on an
        // invoice.
        var xeroId = ReadFirstGuid(element, ["XeroId", "TenantId", .. ownIdFieldNames])
            ?? ReadStableSourceGuid(element);
        // The GUID is written in hyphenated lowercase form. The hash fallback gives keys shaped
        // like raw:Accounts:Account followed by 64 hex characters.
        var sourceKey = xeroId.HasValue
            ? $"xero:{xeroId.Value:D}"
            : localId.HasValue
                ? $"gardevo:{sectionName}:{localId.Value}"
                : $"raw:{sectionName}:{element.Name.LocalName}:{StableHash(rawXml)}";

        return new SourceSnapshotRecord(
            sectionName,
            element.Name.LocalName,
            sourceKey,
            localId,
            xeroId,
            rawXml);
    }

    /// <summary>
    /// Field names tried, in this order, by ReadStableSourceGuid. Element lookup is case-sensitive,
    /// so the Id and ID spellings are listed separately where both are wanted.
    /// </summary>
    private static readonly string[] StableSourceGuidFieldNames =
    [
        "XeroId",
        "TenantId",
        "ContactID",
        "ContactId",
        "AccountId",
        "InvoiceId",
        "CreditNoteId",
        "BankTransactionId",
        "PaymentId",
        "ManualJournalId",
        "JournalId",
        "JournalID",
        "ItemId",
        "ItemID",
        "TaxRateId",
        "TaxRateID",
        "TrackingCategoryId",
        "TrackingCategoryID",
        "TrackingOptionId",
        "TrackingOptionID",
        "PurchaseOrderId",
        "PurchaseOrderID",
        "AssetId",
        "AssetID",
        "AssetTypeId",
        "AssetTypeID",
        "ComponentId",
        "ComponentID",
        "ProjectId",
        "ProjectID",
        "TaskId",
        "TaskID",
        "TimeEntryId",
        "TimeEntryID",
        "UserId",
        "UserID",
        "EmployeeId",
        "EmployeeID",
        "PayRunId",
        "PayRunID",
        "PayslipId",
        "PayslipID",
        "TimesheetId",
        "TimesheetID",
        "PayItemId",
        "PayItemID",
        "CalendarId",
        "CalendarID",
        "LeaveApplicationId",
    ];

    /// <summary>
    /// Returns the GUID of the first field that parses. A field that is present but holds non-GUID
    /// text is skipped, not treated as a match.
    /// </summary>
    private static Guid? ReadStableSourceGuid(XElement element)
    {
        foreach (var fieldName in StableSourceGuidFieldNames)
        {
            var value = ReadGuid(element, fieldName);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// All three timestamps fall back to SnapshotDateUtc, so when only that field is present, the
    /// started, completed and generated times are all equal to it.
    /// </summary>
    private static GardeVoMetadataRecord ParseMetadata(XElement element) =>
        new(
            ReadInt(element, "CompanyID"),
            ReadText(element, "CompanyName"),
            ReadInt(element, "OrgID"),
            ReadFirstText(element, "OrgName", "OrganisationName"),
            ReadText(element, "ShortCode"),
            ReadGuid(element, "XeroTenantId"),
            ReadInt(element, "BackupLibraryId"),
            ReadText(element, "BackupType"),
            ReadFirstDateTime(element, "BackupStartedUtc", "SnapshotDateUtc"),
            ReadFirstDateTime(element, "BackupCompletedUtc", "SnapshotDateUtc"),
            ReadFirstDateTime(
                element,
                "GeneratedTimeStamp",
                "GeneratedTimestamp",
                "SnapshotDateUtc"),
            ReadText(element, "RequestedBy"));

    /// <summary>
    /// The organisation keeps its raw XML but, unlike the list records, carries no source key.
    /// </summary>
    private static XeroOrganisationRecord ParseOrganisation(XElement element, string rawXml) =>
        new(
            ReadText(element, "ShortCode"),
            ReadText(element, "XeroOrganisationName"),
            ReadGuid(element, "TenantId"),
            ReadText(element, "LegalName"),
            ReadText(element, "Version"),
            ReadText(element, "BaseCurrency"),
            ReadText(element, "CountryCode"),
            ReadBool(element, "IsDemoCompany"),
            ReadText(element, "OrganisationStatus"),
            rawXml);

    /// <summary>
    /// A currency code that is not exactly three characters becomes null; the other fields are kept
    /// as trimmed text or null.
    /// </summary>
    private static GardeVoAccountRecord ParseAccount(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var xeroId = ReadGuid(element, "XeroId");
        var code = ReadText(element, "Code");
        var name = ReadText(element, "Name");
        var status = ReadText(element, "Status");
        var type = ReadText(element, "Type");
        var taxType = ReadText(element, "TaxType");
        var classification = ReadText(element, "Class");
        var currencyCode = NormalizeCurrencyCode(ReadText(element, "CurrencyCode"));
        var reportingCode = ReadText(element, "ReportingCode");

        return new GardeVoAccountRecord(
            ReadInt(element, "Id"),
            xeroId,
            code,
            name,
            status,
            type,
            taxType,
            classification,
            currencyCode,
            reportingCode,
            sourceKey,
            rawXml);
    }

    private static GardeVoContactRecord ParseContact(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var xeroId = ReadGuid(element, "XeroId");
        var name = ReadText(element, "Name");
        // Status comes from ContactsStatus, then Status. Failing both, an IsActive of false gives
        // ARCHIVED, while true, missing or unparseable IsActive gives ACTIVE.
        var status = ReadFirstText(element, "ContactsStatus", "Status")
            ?? (ReadBool(element, "IsActive") == false ? "ARCHIVED" : "ACTIVE");
        // A flag that is missing or not a boolean counts as false.
        var isSupplier = ReadBool(element, "IsSupplier") ?? false;
        var isCustomer = ReadBool(element, "IsCustomer") ?? false;
        // A contact's currency is read from DefaultCurrency, not CurrencyCode.
        var currencyCode = NormalizeCurrencyCode(ReadText(element, "DefaultCurrency"));

        return new GardeVoContactRecord(
            localId, xeroId, name, status, isSupplier, isCustomer,
            currencyCode, sourceKey, rawXml);
    }

    private static GardeVoCurrencyRecord ParseCurrency(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var code = NormalizeCurrencyCode(ReadText(element, "Code"));
        var description = ReadText(element, "Description");

        return new GardeVoCurrencyRecord(localId, code, description, sourceKey, rawXml);
    }

    private static GardeVoItemRecord ParseItem(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var xeroId = ReadGuid(element, "XeroId");
        var code = ReadText(element, "Code");
        // Name stands in when Description is missing; the prices likewise fall back to
        // PurchaseCost and UnitPrice.
        var description = ReadFirstText(element, "Description", "Name");
        var purchaseUnitPrice = ReadFirstDecimal(element, "PurchaseUnitPrice", "PurchaseCost");
        var salesUnitPrice = ReadFirstDecimal(element, "SalesUnitPrice", "UnitPrice");
        var purchaseAccountCode = ReadText(element, "PurchaseAccountCode");
        var salesAccountCode = ReadText(element, "SalesAccountCode");
        var purchaseTaxRate = ReadText(element, "PurchaseTaxRate");
        var saleTaxRate = ReadText(element, "SaleTaxRate");

        return new GardeVoItemRecord(
            localId,
            xeroId,
            code,
            description,
            purchaseUnitPrice,
            salesUnitPrice,
            purchaseAccountCode,
            salesAccountCode,
            purchaseTaxRate,
            saleTaxRate,
            sourceKey,
            rawXml);
    }

    private static GardeVoTaxRateRecord ParseTaxRate(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var name = ReadText(element, "Name");
        var taxType = ReadText(element, "TaxType");
        var displayTaxRate = ReadDecimal(element, "DisplayTaxRate");
        var effectiveRate = ReadDecimal(element, "EffectiveRate");
        var status = ReadText(element, "Status");
        // A missing TaxComponents element yields an empty array rather than null, because the
        // null-conditional covers the whole Elements, Select, ToArray chain. Components without
        // flags are neither compound nor non-recoverable.
        var components = element.Element("TaxComponents")
            ?.Elements("TaxComponent")
            .Select(component => new GardeVoTaxComponentRecord(
                ReadInt(component, "Id"),
                ReadText(component, "Name"),
                ReadDecimal(component, "Rate"),
                ReadBool(component, "IsCompound") ?? false,
                ReadBool(component, "IsNonRecoverable") ?? false))
            .ToArray()
            ?? Array.Empty<GardeVoTaxComponentRecord>();

        return new GardeVoTaxRateRecord(
            localId,
            name,
            taxType,
            displayTaxRate,
            effectiveRate,
            status,
            components,
            sourceKey,
            rawXml);
    }

    private static GardeVoTrackingCategoryRecord ParseTrackingCategory(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var xeroId = ReadGuid(element, "XeroId");
        var name = ReadText(element, "Name");
        var status = ReadText(element, "Status");
        // Options carry only a GUID, name and status; without a TrackingOptions container the
        // array is empty.
        var options = element.Element("TrackingOptions")
            ?.Elements("TrackingOption")
            .Select(option => new GardeVoTrackingOptionRecord(
                ReadGuid(option, "XeroId"),
                ReadText(option, "Name"),
                ReadText(option, "Status")))
            .ToArray()
            ?? Array.Empty<GardeVoTrackingOptionRecord>();

        return new GardeVoTrackingCategoryRecord(
            localId,
            xeroId,
            name,
            status,
            options,
            sourceKey,
            rawXml);
    }

    private static GardeVoInvoiceRecord ParseInvoice(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var localId = ReadInt(element, "Id");
        var xeroId = ReadGuid(element, "XeroId");
        var contactId = ReadGuid(element, "ContactId");
        var number = ReadText(element, "InvoiceNumber");
        var type = ReadText(element, "Type");
        // Numeric status codes 1 to 4 become words, and any other text passes through unchanged.
        var status = NormalizeSourceStatus(ReadText(element, "Status"));
        var reference = ReadText(element, "Reference");
        var currencyCode = NormalizeCurrencyCode(ReadText(element, "CurrencyCode"));
        var issueDate = ReadDateTime(element, "Date");
        var dueDate = ReadDateTime(element, "DueDate");
        var subTotal = ReadDecimal(element, "SubTotal");
        var totalTax = ReadDecimal(element, "TotalTax");
        var totalAmount = ReadDecimal(element, "Total");
        var amountDue = ReadDecimal(element, "AmountDue");
        var amountPaid = ReadDecimal(element, "AmountPaid");
        var amountCredited = ReadDecimal(element, "AmountCredited");
        // Typed InvoiceLineItems are used when they contain at least one line; otherwise generic
        // LineItems are tried.
        var lines = ParseLineItems(
            element,
            ("InvoiceLineItems", "InvoiceLineItem"),
            ("LineItems", "LineItem"));

        // A missing TotalTax is derived as Total minus SubTotal: Total 115.00 and SubTotal 100.00
        // give 15.00. If either value is missing, the tax stays null.
        return new GardeVoInvoiceRecord(
            localId,
            xeroId,
            contactId,
            number,
            type,
            status,
            reference,
            currencyCode,
            issueDate,
            dueDate,
            subTotal,
            totalTax ?? Difference(totalAmount, subTotal),
            totalAmount,
            amountDue,
            amountPaid,
            amountCredited,
            lines,
            sourceKey,
            rawXml);
    }

    /// <summary>
    /// Unlike invoices, credit notes keep the raw Status text, and a missing TotalTax stays null.
    /// </summary>
    private static GardeVoCreditNoteRecord ParseCreditNote(
        XElement element,
        string sourceKey,
        string rawXml) =>
        new(
            ReadInt(element, "Id"),
            ReadGuid(element, "XeroId"),
            ReadGuid(element, "ContactId"),
            ReadText(element, "CreditNoteNumber"),
            ReadText(element, "Type"),
            ReadText(element, "Status"),
            ReadText(element, "Reference"),
            NormalizeCurrencyCode(ReadText(element, "CurrencyCode")),
            ReadDateTime(element, "Date"),
            ReadDateTime(element, "DueDate"),
            ReadDecimal(element, "SubTotal"),
            ReadDecimal(element, "TotalTax"),
            ReadDecimal(element, "Total"),
            ReadDecimal(element, "RemainingCredit"),
            ParseLineItems(
                element,
                ("CreditNoteLineItems", "CreditNoteLineItem"),
                ("LineItems", "LineItem")),
            sourceKey,
            rawXml);

    /// <summary>
    /// IsReconciled defaults to false when it is absent or not a boolean; the bank account is
    /// referenced by GUID.
    /// </summary>
    private static GardeVoBankTransactionRecord ParseBankTransaction(
        XElement element,
        string sourceKey,
        string rawXml) =>
        new(
            ReadInt(element, "Id"),
            ReadGuid(element, "XeroId"),
            ReadGuid(element, "BankAccountId"),
            ReadGuid(element, "ContactId"),
            ReadBool(element, "IsReconciled") ?? false,
            ReadText(element, "Type"),
            ReadText(element, "Status"),
            ReadText(element, "Reference"),
            NormalizeCurrencyCode(ReadText(element, "CurrencyCode")),
            ReadDateTime(element, "Date"),
            ReadDecimal(element, "SubTotal"),
            ReadDecimal(element, "TotalTax"),
            ReadDecimal(element, "Total"),
            ParseLineItems(
                element,
                ("BankTransactionLineItems", "BankTransactionLineItem"),
                ("LineItems", "LineItem")),
            sourceKey,
            rawXml);

    /// <summary>
    /// A payment may reference an invoice, a credit note and an account by GUID; each reference is
    /// null when absent or not a GUID.
    /// </summary>
    private static GardeVoPaymentRecord ParsePayment(
        XElement element,
        string sourceKey,
        string rawXml) =>
        new(
            ReadInt(element, "Id"),
            ReadGuid(element, "XeroId"),
            ReadGuid(element, "InvoiceId"),
            ReadGuid(element, "CreditNoteId"),
            ReadGuid(element, "AccountId"),
            ReadDateTime(element, "Date"),
            ReadDecimal(element, "Amount"),
            ReadText(element, "PaymentType"),
            ReadText(element, "Status"),
            ReadText(element, "Reference"),
            sourceKey,
            rawXml);

    /// <summary>
    /// Lines come from ManualJournalLineItems when it has any; otherwise generic LineItems are
    /// used.
    /// </summary>
    private static GardeVoManualJournalRecord ParseManualJournal(
        XElement element,
        string sourceKey,
        string rawXml) =>
        new(
            ReadInt(element, "Id"),
            ReadGuid(element, "XeroId"),
            ReadDateTime(element, "Date"),
            ReadText(element, "Status"),
            ReadText(element, "Narration"),
            ParseLineItems(
                element,
                ("ManualJournalLineItems", "ManualJournalLineItem"),
                ("LineItems", "LineItem")),
            sourceKey,
            rawXml);

    /// <summary>
    /// Journal lines use their own record type with a signed net amount; a missing JournalLines
    /// container gives an empty array.
    /// </summary>
    private static GardeVoJournalRecord ParseJournal(
        XElement element,
        string sourceKey,
        string rawXml)
    {
        var lines = element.Element("JournalLines")
            ?.Elements("JournalLine")
            .Select(line => new GardeVoJournalLineRecord(
                ReadInt(line, "JournalId"),
                ReadFirstGuid(line, "JournalLineId", "JournalLineID"),
                ReadFirstGuid(line, "AccountId", "AccountID"),
                ReadText(line, "AccountCode"),
                ReadText(line, "AccountType"),
                ReadText(line, "AccountName"),
                ReadJournalNetAmount(line),
                ReadDecimal(line, "GrossAmount"),
                ReadDecimal(line, "TaxAmount"),
                ReadText(line, "Description"),
                ReadText(line, "TaxType"),
                ReadText(line, "TaxName")))
            .ToArray()
            ?? Array.Empty<GardeVoJournalLineRecord>();

        // The journal GUID tries XeroId, then JournalId, JournalID and LedgerOneId. Both dates
        // come back as UTC values from ReadDateTime.
        return new GardeVoJournalRecord(
            ReadInt(element, "Id"),
            ReadFirstGuid(element, "XeroId", "JournalId", "JournalID", "LedgerOneId"),
            ReadDateTime(element, "JournalDate"),
            ReadInt(element, "JournalNumber"),
            ReadFirstDateTime(element, "CreatedDateUtc", "CreatedDateUTC"),
            ReadText(element, "Reference"),
            ReadGuid(element, "SourceId"),
            ReadText(element, "SourceType"),
            lines,
            sourceKey,
            rawXml);
    }

    /// <summary>
    /// Tries each container and line name pair in order and returns the first pair that yields at
    /// least one line. A container that is absent or empty falls through to the next pair, and if
    /// no pair yields a line the result is an empty array.
    /// </summary>
    private static IReadOnlyList<GardeVoLineItemRecord> ParseLineItems(
        XElement element,
        params (string Collection, string LineItem)[] collections)
    {
        foreach (var collection in collections)
        {
            var container = element.Element(collection.Collection);
            // LineAmount falls back to Quantity times UnitAmount: 2 and 12.50 give 25.00, and a
            // missing factor leaves it null. Id falls back to LineItemID, ItemCode to the ItemId
            // text and TaxType to the TaxRateId text.
            var lines = container?.Elements(collection.LineItem)
                .Select(line => new GardeVoLineItemRecord(
                    ReadFirstInt(line, "Id", "LineItemID"),
                    ReadText(line, "Description"),
                    ReadText(line, "AccountCode"),
                    ReadFirstText(line, "ItemCode", "ItemId"),
                    ReadDecimal(line, "Quantity"),
                    ReadDecimal(line, "UnitAmount"),
                    ReadDecimal(line, "LineAmount")
                        ?? Multiply(ReadDecimal(line, "Quantity"), ReadDecimal(line, "UnitAmount")),
                    ReadDecimal(line, "TaxAmount"),
                    ReadFirstText(line, "TaxType", "TaxRateId"),
                    ReadText(line, "TrackingOption1Name")))
                .ToArray();

            if (lines is { Length: > 0 })
            {
                return lines;
            }
        }

        return Array.Empty<GardeVoLineItemRecord>();
    }

    /// <summary>
    /// Returns null when the child is absent, is marked xsi:nil as true, or holds only whitespace;
    /// otherwise returns its trimmed text. Only the first child with that exact name is read, and
    /// its Value joins the text of all its descendants.
    /// </summary>
    private static string? ReadText(XElement element, string name)
    {
        var child = element.Element(name);
        if (child is null || child.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true")
        {
            return null;
        }

        var value = child.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Invariant parse: a leading sign and surrounding whitespace are accepted, but 1,000 or a
    /// value outside the Int32 range gives null.
    /// </summary>
    private static int? ReadInt(XElement element, string name) =>
        int.TryParse(ReadText(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    private static int? ReadFirstInt(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadInt(element, name);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// NumberStyles.Number accepts a thousands separator and a decimal point, so 1,234.50 gives
    /// 1234.50; exponent forms such as 1E3 give null.
    /// </summary>
    private static decimal? ReadDecimal(XElement element, string name) =>
        decimal.TryParse(ReadText(element, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    private static decimal? ReadFirstDecimal(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadDecimal(element, name);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Only true and false parse, in any letter case; 1, 0, yes and no give null.
    /// </summary>
    private static bool? ReadBool(XElement element, string name) =>
        bool.TryParse(ReadText(element, name), out var value)
            ? value
            : null;

    /// <summary>
    /// Guid.TryParse accepts the common textual forms, such as hyphenated, braced or 32 plain
    /// digits; anything else gives null.
    /// </summary>
    private static Guid? ReadGuid(XElement element, string name) =>
        Guid.TryParse(ReadText(element, name), out var value)
            ? value
            : null;

    private static Guid? ReadFirstGuid(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadGuid(element, name);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// A value without an offset is taken as UTC, and a value with an offset is converted to UTC,
    /// so 10:00+02:00 becomes 08:00. Either way the result has DateTimeKind.Utc.
    /// </summary>
    private static DateTime? ReadDateTime(XElement element, string name) =>
        DateTime.TryParse(
            ReadText(element, name),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;

    private static DateTime? ReadFirstDateTime(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadDateTime(element, name);
            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// ReadText already turns blank values into null, so the first name with real text wins.
    /// </summary>
    private static string? ReadFirstText(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = ReadText(element, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Direction forces the sign regardless of the stored one: NetAmount 50 with Credit gives -50,
    /// and -50 with Debit gives 50. A missing amount, a blank direction or any other direction word
    /// leaves the amount as read.
    /// </summary>
    private static decimal? ReadJournalNetAmount(XElement line)
    {
        var netAmount = ReadDecimal(line, "NetAmount");
        var direction = ReadText(line, "Direction");
        if (!netAmount.HasValue || string.IsNullOrWhiteSpace(direction))
        {
            return netAmount;
        }

        return direction.Equals("Credit", StringComparison.OrdinalIgnoreCase)
            ? -Math.Abs(netAmount.Value)
            : direction.Equals("Debit", StringComparison.OrdinalIgnoreCase)
                ? Math.Abs(netAmount.Value)
                : netAmount;
    }

    /// <summary>
    /// Null when either side is null, so missing inputs never turn into zero.
    /// </summary>
    private static decimal? Difference(decimal? left, decimal? right) =>
        left.HasValue && right.HasValue ? left.Value - right.Value : null;

    private static decimal? Multiply(decimal? left, decimal? right) =>
        left.HasValue && right.HasValue ? left.Value * right.Value : null;

    /// <summary>
    /// Maps the numeric codes and returns any other value, null included, unchanged.
    /// </summary>
    private static string? NormalizeSourceStatus(string? status) =>
        status?.Trim() switch
        {
            "1" => "DRAFT",
            "2" => "AUTHORISED",
            "3" => "VOIDED",
            "4" => "PAID",
            var normalized => normalized
        };

    /// <summary>
    /// Only three-character codes are kept, uppercased: usd becomes USD, while US or EURO become
    /// null.
    /// </summary>
    private static string? NormalizeCurrencyCode(string? currencyCode) =>
        currencyCode is { Length: 3 }
            ? currencyCode.ToUpperInvariant()
            : null;

    /// <summary>
    /// Reads the stream from its current position to the end, so a caller that parses the same
    /// stream afterwards must rewind it. The output is 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> ComputeSha256Async(
        Stream stream,
        CancellationToken cancellationToken) =>
        Convert.ToHexString(
                await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
            .ToLowerInvariant();

    /// <summary>
    /// Hashes the UTF-8 bytes of the serialised record, so identical raw XML always yields the same
    /// key suffix.
    /// </summary>
    private static string StableHash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Accumulator updated during the single pass and turned into an immutable summary once the
    /// pass ends.
    /// </summary>
    private sealed class MutableSectionSummary(
        string name,
        bool isKnown,
        string? expectedRecordElementName)
    {
        public string Name { get; } = name;

        public bool IsKnown { get; } = isKnown;

        public string? ExpectedRecordElementName { get; } = expectedRecordElementName;

        public bool WasPresent { get; set; }

        public bool IsEmpty { get; set; }

        /// <summary>
        /// Counts records across repeats of the same section name; a single-record section adds one
        /// per occurrence.
        /// </summary>
        public int RecordCount { get; set; }

        /// <summary>
        /// A section is reported empty when it was self-closing, or present with no records. A
        /// section that was never present is not reported empty.
        /// </summary>
        public GardeVoSectionSummary ToSummary() =>
            new(
                Name,
                IsKnown,
                WasPresent,
                IsEmpty || (WasPresent && RecordCount == 0),
                RecordCount,
                ExpectedRecordElementName);
    }
}
