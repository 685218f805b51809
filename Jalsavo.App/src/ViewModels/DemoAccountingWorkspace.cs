/*
 * Turns a GardeVo import result into workspace view models: section views, an invoice-draft
 * catalog of customers, items, accounts and tax rates, and dictionaries of source documents keyed
 * by a reference string. The parameterless builders get their data from LoadDemoImportResult. If
 * that fails with an I/O, access, invalid-operation or XML error, they return fallback sections, a
 * fallback catalog or an empty dictionary instead of throwing. The overloads that take a
 * GardeVoImportResult do the mapping and work with any result. Source documents come from the
 * result's source snapshots, filtered by section name and grouped case-insensitively by reference.
 * The first snapshot of each group is read field by field out of its raw XML, with a default for
 * each absent element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Jalsavo.Import.GardeVo;
namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    private const string DemoBackupFileName = "GardeVo_Demo Company (AU) (Demo Company (AU))_2026-05-27.xml";
    /// <summary>
    /// These static fields belong to the class, not to an instance, so every caller of every
    /// builder here shares one copy.
    /// </summary>
    private static string? cachedDemoBackupPath;
    private static DateTime cachedDemoBackupWriteTimeUtc;
    private static GardeVoImportResult? cachedDemoImportResult;
    private static string cachedDemoRawXml;

    public static Dictionary<string, WorkspaceSectionViewModel> BuildSections()
    {
        // The try also wraps the mapping, so an InvalidOperationException thrown while building
        // sections becomes a fallback as well. Exception types outside the filter still reach the
        // caller.
        try
        {
            return BuildSections(LoadDemoImportResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            // The exception message is passed on, so the fallback sections can show why loading
            // failed.
            return BuildFallbackSections(ex.Message);
        }
    }

    public static InvoiceDraftCatalogViewModel BuildInvoiceDraftCatalog()
    {
        try
        {
            return BuildInvoiceDraftCatalog(LoadDemoImportResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            // Unlike the section fallback, the catalog fallback takes no message, so the load
            // error is not shown here.
            return InvoiceDraftCatalogViewModel.Fallback();
        }
    }

    public static InvoiceDraftCatalogViewModel BuildInvoiceDraftCatalog(GardeVoImportResult result)
    {
        // Only contacts with a XeroId become customers, because that id is the option's key.
        // Sorting uses the default string comparer, which places null names first. Every customer
        // option gets false as its last argument.
        ObservableCollection<InvoiceCustomerOptionViewModel> customers = new(result.Contacts
            .Where(contact => contact.XeroId is not null)
            .OrderBy(contact => contact.Name)
            .Select(contact => new InvoiceCustomerOptionViewModel(
                contact.XeroId!.Value,
                SafeText(contact.Name, "Unnamed customer"),
                SafeText(contact.DefaultCurrency, "AUD"),
                false)));

        // An item is kept if it has a non-blank code or a non-blank description. For prices, the
        // purchase side falls back to the sales price, and the positive-price flag checks the
        // sales price first. Example: SalesUnitPrice null and PurchaseUnitPrice 12.5 give a sales
        // price of 0, a flag of true because 12.5 > 0, and a purchase price of 12.5. The purchase
        // account and tax arguments wrap the sales values in SafeText, with "485" and "INPUT" as
        // the innermost literals.
        ObservableCollection<InvoiceItemOptionViewModel> items = new(result.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Code) || !string.IsNullOrWhiteSpace(item.Description))
            .OrderBy(item => item.Code)
            .Select(item => new InvoiceItemOptionViewModel(
                SafeText(item.Code, "ITEM"),
                SafeText(item.Description, "Service item"),
                SafeText(item.SalesAccountCode, "200"),
                SafeText(item.SaleTaxRate, "OUTPUT"),
                item.SalesUnitPrice ?? 0m,
                ItemCategory(item),
                (item.SalesUnitPrice ?? item.PurchaseUnitPrice ?? 0m) > 0m,
                false,
                SafeText(item.PurchaseAccountCode, SafeText(item.SalesAccountCode, "485")),
                SafeText(item.PurchaseTaxRate, SafeText(item.SaleTaxRate, "INPUT")),
                item.PurchaseUnitPrice ?? item.SalesUnitPrice ?? 0m)));

        // Accounts with a blank code are dropped, and the rest are sorted by code before Take(40).
        // Only the first 40 codes in sort order reach the catalog; later ones never appear as
        // options.
        ObservableCollection<InvoiceAccountOptionViewModel> accounts = new(result.Accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Code))
            .OrderBy(account => account.Code)
            .Take(40)
            .Select(account => new InvoiceAccountOptionViewModel(
                SafeText(account.Code, "000"),
                SafeText(account.Name, "Account"),
                SafeText(account.Type, "Account"))));

        // The label formats DisplayTaxRate with at most two decimals, so 10.00 shows as "10%" and
        // 12.5 as "12.5%". A null display rate shows "0%". The numeric rate falls back from
        // DisplayTaxRate to EffectiveRate and then to 0.
        ObservableCollection<InvoiceTaxRateOptionViewModel> taxRates = new(result.TaxRates
            .Where(taxRate => !string.IsNullOrWhiteSpace(taxRate.TaxType) || !string.IsNullOrWhiteSpace(taxRate.Name))
            .OrderBy(taxRate => taxRate.Name)
            .Select(taxRate => new InvoiceTaxRateOptionViewModel(
                SafeText(taxRate.TaxType, "NONE"),
                SafeText(taxRate.Name, "No tax"),
                taxRate.DisplayTaxRate is not null ? $"{taxRate.DisplayTaxRate:0.##}%" : "0%",
                taxRate.DisplayTaxRate ?? taxRate.EffectiveRate ?? 0m)));

        return new InvoiceDraftCatalogViewModel(customers, items, accounts, taxRates);
    }

    public static Dictionary<string, InvoiceSourceDocumentViewModel> BuildSalesInvoiceSourceDocuments()
    {
        try
        {
            return BuildSalesInvoiceSourceDocuments(LoadDemoImportResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            // A failed load returns an empty dictionary, so callers see no source documents
            // instead of an exception.
            return [];
        }
    }

    public static Dictionary<string, InvoiceSourceDocumentViewModel> BuildSalesInvoiceSourceDocuments(GardeVoImportResult result)
    {
        // The sales and purchase variants differ only in the three strings they pass to
        // BuildSourceDocuments.
        return BuildSourceDocuments(result, "ACCREC", "INV", "SalesInvoice");
    }

    public static Dictionary<string, InvoiceSourceDocumentViewModel> BuildPurchaseBillSourceDocuments()
    {
        try
        {
            return BuildPurchaseBillSourceDocuments(LoadDemoImportResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            return [];
        }
    }

    public static Dictionary<string, InvoiceSourceDocumentViewModel> BuildPurchaseBillSourceDocuments(GardeVoImportResult result)
    {
        return BuildSourceDocuments(result, "ACCPAY", "BILL", "PurchaseBill");
    }

    public static Dictionary<string, QuoteSourceDocumentViewModel> BuildQuoteSourceDocuments(GardeVoImportResult result)
    {
        // The contact and account lookups are built once per call and shared by every snapshot
        // conversion. The section name match ignores case. Grouping by QuoteReference with the
        // same case-insensitive comparer as the dictionary keeps keys unique. Only the first
        // snapshot of each group is converted, so later snapshots whose reference differs only in
        // case are dropped.
        IReadOnlyDictionary<Guid, string> contactsById = BuildContactNameMap(result);
        IReadOnlyDictionary<string, string> accountsByCode = BuildAccountNameByCodeMap(result);
        return result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "Quotes", StringComparison.OrdinalIgnoreCase))
            .GroupBy(QuoteReference, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => ToQuoteSourceDocument(group.First(), contactsById, accountsByCode),
                StringComparer.OrdinalIgnoreCase);
    }

    public static Dictionary<string, PurchaseOrderSourceDocumentViewModel> BuildPurchaseOrderSourceDocuments(GardeVoImportResult result)
    {
        // Follows the same filter, group and take-first pattern as quotes, but for the
        // "PurchaseOrders" section and PurchaseOrderReference keys.
        IReadOnlyDictionary<Guid, string> contactsById = BuildContactNameMap(result);
        IReadOnlyDictionary<string, string> accountsByCode = BuildAccountNameByCodeMap(result);
        return result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "PurchaseOrders", StringComparison.OrdinalIgnoreCase))
            .GroupBy(PurchaseOrderReference, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => ToPurchaseOrderSourceDocument(group.First(), contactsById, accountsByCode),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sales flag drives the XML filter, the grouping key and the conversion, so all three
    /// treat a template the same way. Snapshots that match neither predicate for the chosen flag
    /// are left out.
    /// </summary>
    public static Dictionary<string, RepeatingInvoiceTemplateSourceDocumentViewModel> BuildRepeatingInvoiceTemplateSourceDocuments(
        GardeVoImportResult result,
        bool sales)
    {
        IReadOnlyDictionary<Guid, string> contactsById = BuildContactNameMap(result);
        IReadOnlyDictionary<string, string> accountsByCode = BuildAccountNameByCodeMap(result);
        return result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "RepeatingInvoices", StringComparison.OrdinalIgnoreCase))
            .Where(snapshot => sales
                ? IsSalesRepeatingInvoice(snapshot.RawXml)
                : IsPurchaseRepeatingInvoice(snapshot.RawXml))
            .GroupBy(snapshot => RepeatingTemplateReference(snapshot, sales), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => ToRepeatingTemplateSourceDocument(group.First(), contactsById, accountsByCode, sales),
                StringComparer.OrdinalIgnoreCase);
    }

    private static QuoteSourceDocumentViewModel ToQuoteSourceDocument(
        SourceSnapshotRecord snapshot,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<string, string> accountsByCode)
    {
        string rawXml = snapshot.RawXml;
        // Both spellings, ContactId and ContactID, are tried. If no contact id can be parsed,
        // ContactName receives null.
        Guid? contactId = TryParseGuid(FirstXmlText(rawXml, ["ContactId", "ContactID"], string.Empty));
        string currency = FirstXmlText(rawXml, ["CurrencyCode"], "AUD");
        string status = DisplayStatus(FirstXmlText(rawXml, ["Status"], "Imported"));
        // If there is no QuoteNumber element, the snapshot's SourceKey stands in as the number.
        string quoteNumber = FirstXmlText(rawXml, ["QuoteNumber"], snapshot.SourceKey);
        string reference = FirstXmlText(rawXml, ["Reference"], "-");
        // LineCount is later taken from this same list, so the count and the lines always agree.
        var lines = BuildXmlSourceLineViewModels(rawXml, "QuoteLineItem", currency, accountsByCode, "Source quote line");

        // Reference is recomputed with QuoteReference, the same function used for grouping, so it
        // matches the dictionary key up to case. XeroId uses the "D" format (hyphenated digits) or
        // the text "No Xero ID" when absent.
        return new QuoteSourceDocumentViewModel(
            Reference: QuoteReference(snapshot),
            SourceKey: snapshot.SourceKey,
            XeroId: snapshot.XeroId?.ToString("D") ?? "No Xero ID",
            ContactName: ContactName(contactId, contactsById),
            QuoteNumber: quoteNumber,
            CustomerReference: reference,
            SourceStatus: status,
            CurrencyCode: currency,
            QuoteDate: FormatRawDate(FirstXmlText(rawXml, ["Date"], string.Empty)),
            ExpiryDate: FormatRawDate(FirstXmlText(rawXml, ["ExpiryDate"], string.Empty)),
            SubTotal: FormatRawMoney(FirstXmlText(rawXml, ["SubTotal"], "-")),
            TotalTax: FormatRawMoney(FirstXmlText(rawXml, ["TotalTax"], "-")),
            Total: FormatRawMoney(FirstXmlText(rawXml, ["Total"], "-")),
            Title: FirstXmlText(rawXml, ["Title"], "-"),
            Summary: FirstXmlText(rawXml, ["Summary"], "-"),
            LineAmountTypes: FirstXmlText(rawXml, ["LineAmountTypes"], "-"),
            LineCount: lines.Count,
            Lines: lines,
            RawXml: rawXml);
    }

    private static PurchaseOrderSourceDocumentViewModel ToPurchaseOrderSourceDocument(
        SourceSnapshotRecord snapshot,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<string, string> accountsByCode)
    {
        string rawXml = snapshot.RawXml;
        Guid? contactId = TryParseGuid(FirstXmlText(rawXml, ["ContactId", "ContactID"], string.Empty));
        string currency = FirstXmlText(rawXml, ["CurrencyCode"], "AUD");
        string status = DisplayStatus(FirstXmlText(rawXml, ["Status"], "Imported"));
        // The order number falls back to the Reference element, then to SourceKey. The supplier
        // reference falls back to that order number. With only a Reference element, both fields
        // show the same text; with neither element, both show SourceKey.
        string purchaseOrderNumber = FirstXmlText(rawXml, ["PurchaseOrderNumber", "Reference"], snapshot.SourceKey);
        string reference = FirstXmlText(rawXml, ["Reference"], purchaseOrderNumber);
        var lines = BuildXmlSourceLineViewModels(rawXml, "PurchaseOrderLineItem", currency, accountsByCode, "Source purchase order line");

        // XeroContactId is an empty string when no contact id parses. DeliveryDate takes
        // DeliveryDate first and ExpectedArrivalDate second.
        return new PurchaseOrderSourceDocumentViewModel(
            Reference: PurchaseOrderReference(snapshot),
            SourceKey: snapshot.SourceKey,
            XeroId: snapshot.XeroId?.ToString("D") ?? "No Xero ID",
            XeroContactId: contactId?.ToString("D") ?? string.Empty,
            ContactName: ContactName(contactId, contactsById),
            PurchaseOrderNumber: purchaseOrderNumber,
            SupplierReference: reference,
            SourceStatus: status,
            CurrencyCode: currency,
            OrderDate: FormatRawDate(FirstXmlText(rawXml, ["Date"], string.Empty)),
            DeliveryDate: FormatRawDate(FirstXmlText(rawXml, ["DeliveryDate", "ExpectedArrivalDate"], string.Empty)),
            SubTotal: FormatRawMoney(FirstXmlText(rawXml, ["SubTotal"], "-")),
            TotalTax: FormatRawMoney(FirstXmlText(rawXml, ["TotalTax"], "-")),
            Total: FormatRawMoney(FirstXmlText(rawXml, ["Total"], "-")),
            LineAmountTypes: FirstXmlText(rawXml, ["LineAmountTypes"], "-"),
            LineCount: lines.Count,
            Lines: lines,
            RawXml: rawXml);
    }

    private static RepeatingInvoiceTemplateSourceDocumentViewModel ToRepeatingTemplateSourceDocument(
        SourceSnapshotRecord snapshot,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<string, string> accountsByCode,
        bool sales)
    {
        string rawXml = snapshot.RawXml;
        // Unlike quotes and purchase orders, only the ContactId spelling is read here, through
        // XmlText.
        Guid? contactId = TryParseGuid(XmlText(rawXml, "ContactId", string.Empty));
        string currency = FirstXmlText(rawXml, ["CurrencyCode"], "AUD");
        string status = DisplayStatus(FirstXmlText(rawXml, ["Status"], "Imported"));
        // The template id comes from RepeatingInvoiceId, then Id, then the snapshot's SourceKey.
        string repeatingInvoiceId = FirstXmlText(rawXml, ["RepeatingInvoiceId", "Id"], snapshot.SourceKey);
        string reference = FirstXmlText(rawXml, ["Reference"], "-");
        // Only the line label depends on the sales flag; the same RepeatingInvoiceLineItem element
        // name is read for sales and purchase templates.
        var lines = BuildXmlSourceLineViewModels(
            rawXml,
            "RepeatingInvoiceLineItem",
            currency,
            accountsByCode,
            sales ? "Source recurring invoice line" : "Source recurring bill line");

        // SourceType comes from the sales flag, not the XML. The four flag fields go through
        // DisplayBool, an absent element reaching it as an empty string. IncludePdf accepts both
        // IncludePDF and IncludePdf.
        return new RepeatingInvoiceTemplateSourceDocumentViewModel(
            Reference: RepeatingTemplateReference(snapshot, sales),
            SourceKey: snapshot.SourceKey,
            XeroId: snapshot.XeroId?.ToString("D") ?? "No Xero ID",
            ContactName: ContactName(contactId, contactsById),
            TemplateId: repeatingInvoiceId,
            ReferenceValue: reference,
            SourceType: sales ? "ACCREC" : "ACCPAY",
            SourceStatus: status,
            CurrencyCode: currency,
            NextScheduledDate: FormatRawDate(FirstXmlText(rawXml, ["NextScheduledDate"], string.Empty)),
            StartDate: FormatRawDate(FirstXmlText(rawXml, ["StartDate"], string.Empty)),
            EndDate: FormatRawDate(FirstXmlText(rawXml, ["EndDate"], string.Empty)),
            Frequency: RepeatingScheduleDisplay(rawXml),
            DueDateRule: RepeatingDueRuleDisplay(rawXml),
            SubTotal: FormatRawMoney(FirstXmlText(rawXml, ["SubTotal"], "-")),
            TotalTax: FormatRawMoney(FirstXmlText(rawXml, ["TotalTax"], "-")),
            Total: FormatRawMoney(FirstXmlText(rawXml, ["Total"], "-")),
            LineAmountTypes: FirstXmlText(rawXml, ["LineAmountTypes"], "-"),
            ApprovedForSending: DisplayBool(FirstXmlText(rawXml, ["ApprovedForSending"], string.Empty)),
            SendCopy: DisplayBool(FirstXmlText(rawXml, ["SendCopy"], string.Empty)),
            MarkAsSent: DisplayBool(FirstXmlText(rawXml, ["MarkAsSent"], string.Empty)),
            IncludePdf: DisplayBool(FirstXmlText(rawXml, ["IncludePDF", "IncludePdf"], string.Empty)),
            LineCount: lines.Count,
            Lines: lines,
            RawXml: rawXml);
    }
}
