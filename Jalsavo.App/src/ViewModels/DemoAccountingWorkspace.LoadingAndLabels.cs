/*
 * Loads the demo GardeVo backup and imported results, builds placeholder workspace sections for
 * when that load fails, and supplies the label, reference, status, settlement and money helpers
 * used to turn import records into display text. LoadDemoImportResult and ReadDemoBackupRawXml
 * share one lock and one set of cached fields keyed by backup path and last write time. When
 * either one sees a different file, it clears the other's cached value. Imports of caller-supplied
 * XML are cached separately, by checksum and file name. BuildAuthorisedPaymentsByInvoiceId feeds
 * Settlement, whose amounts then drive PaymentState and DueState.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Jalsavo.Domain;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Used for currency formatting in Money and for title casing unrecognised statuses in
    /// DisplayStatus.
    /// </summary>
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");
    /// <summary>
    /// Guards the cached demo path, write time, import result and raw XML together, so the two demo
    /// loaders never see a half-updated set.
    /// </summary>
    private static readonly object DemoBackupCacheGate = new();
    /// <summary>
    /// Each key is the checksum, a colon and the source file name. Wrapping values in Lazy means
    /// concurrent GetOrAdd callers share the one stored instance and run its import once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<GardeVoImportResult>> RawImportResultCache =
        new(StringComparer.Ordinal);
    private static readonly string[] PayrollSectionNames =
    [
        "Employees",
        "PayrollEmployees",
        "PayrollEmployeeBankAccounts",
        "PayrollPayRuns",
        "PayrollPayslips",
        "PayrollSalaryAndWages",
        "PayrollPayItems",
        "PayrollCalendars",
        "PayrollTimesheets",
        "PayrollTimesheetLines",
        "PayrollLeaveApplications",
        "PayrollPayTemplates",
        "PayrollSuperFunds",
        "PayrollSettings"
    ];

    /// <summary>
    /// Every section is a `with` copy of one overview record that carries the failure reason.
    /// Top-level modules are keyed by name, and submenu surfaces by "Module:Submenu".
    /// </summary>
    private static Dictionary<string, WorkspaceSectionViewModel> BuildFallbackSections(string reason)
    {
        // A single placeholder row stands for the missing source in the dashboard grid.
        var sourceRows = new ObservableCollection<WorkItemRowViewModel>
        {
            new(
                "SOURCE",
                "Demo backup file",
                "Import",
                "Unavailable",
                "Review",
                "warning",
                "Source",
                "None",
                "Unknown",
                "Unknown",
                "-",
                "-",
                "-",
                "NotMapped",
                "Projection")
        };
        // The reason text appears three times: in the import status card, in the detail metric and
        // in the inspector event.
        var overview = new WorkspaceSectionViewModel(
            "Dashboard",
            "Local ledger workstation",
            "The shell is ready, but the demo accounting file could not be loaded.",
            "Source history and audit trail",
            new ObservableCollection<StatusCardViewModel>
            {
                new("Current company file", "GardeVo Demo Company (AU)", "Local file expected", "warning"),
                new("Import/source status", "Demo XML unavailable", reason, "warning"),
                new("Sync health", "Xero not connected", "Sidecar module waiting", "warning")
            },
            sourceRows,
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Import", reason)
            },
            new ObservableCollection<InspectorEventViewModel>
            {
                new("Source", reason, "Open")
            });

        // Top-level copies change only Title and Heading, so their Module and SurfaceKey keep the
        // overview's values.
        var sections = new[] { "Dashboard", "Sales", "Purchases", "Banking", "Contacts", "Items", "Projects", "Fixed Assets", "Payroll", "Ledger", "Evidence", "Reports", "Sync", "Settings" }
            .ToDictionary(name => name, name => overview with { Title = name, Heading = name });
        var actionableSections = new[]
        {
            "Sales:Customers",
            "Sales:Quotes",
            "Sales:Credit Notes",
            "Sales:Payments Received",
            "Sales:Recurring Invoices",
            "Sales:Sales Reports",
            "Purchases:Suppliers",
            "Purchases:Purchase Orders",
            "Purchases:Supplier Credits",
            "Purchases:Payments Made",
            "Purchases:Recurring Bills",
            "Purchases:Purchase Reports",
            "Banking:Bank Accounts",
            "Banking:Bank Transactions",
            "Banking:Transfers",
            "Banking:Reconciliation",
            "Banking:Cash Flow",
            "Banking:Bank Rules",
            "Items:Products & Services",
            "Items:Inventory",
            "Items:Price Lists",
            "Items:Categories",
            "Items:Units of Measure",
            "Projects:Projects",
            "Projects:Tasks",
            "Projects:Time Entries",
            "Projects:Project Invoices",
            "Projects:Project Reports",
            "Fixed Assets:Asset Register",
            "Fixed Assets:Depreciation",
            "Fixed Assets:Asset Categories",
            "Fixed Assets:Disposals",
            "Fixed Assets:Asset Reports",
            "Payroll:Overview",
            "Payroll:Employees",
            "Payroll:Bank Accounts",
            "Payroll:Salary & Wages",
            "Payroll:Leave Applications",
            "Payroll:Pay Runs",
            "Payroll:Payslips",
            "Payroll:Pay Templates",
            "Payroll:Pay Items",
            "Payroll:Next Pay Day",
            "Payroll:Timesheets",
            "Payroll:Calendars",
            "Payroll:Super Funds",
            "Payroll:Payroll Settings",
            "Payroll:Payroll Reports",
            "Reports:Profit & Loss",
            "Reports:Balance Sheet",
            "Reports:Trial Balance",
            "Reports:General Ledger",
            "Reports:Account Transactions",
            "Reports:Aged Receivables Summary",
            "Reports:Aged Receivables",
            "Reports:Aged Payables Summary",
            "Reports:Aged Payables",
            "Reports:Tax Reports",
            "Reports:Cash Flow",
            "Reports:Customer Statement",
            "Reports:Sales by Customer",
            "Reports:Sales by Item",
            "Reports:Invoice Status Summary",
            "Reports:Sales Tax Summary",
            "Reports:Supplier Statement",
            "Reports:Supplier Statements",
            "Reports:Purchases by Supplier",
            "Reports:Purchases by Item",
            "Reports:Bill Status Summary",
            "Reports:Purchase Tax Summary",
            "Ledger:Chart of Accounts",
            "Ledger:Tax Rates",
            "Ledger:Tracking Categories",
            "Ledger:Journal Entries",
            "Ledger:Manual Journals",
            "Ledger:General Ledger",
            "Ledger:Trial Balance",
            "Ledger:Audit Trail",
            "Settings:Company",
            "Settings:Users & Access",
            "Settings:Currencies",
            "Settings:Tax Settings",
            "Settings:Numbering",
            "Settings:Templates",
            "Settings:Document Layouts",
            "Settings:Security",
            "Settings:GardeVo Connection",
            "Settings:Backups",
            "Settings:Storage",
            "Settings:Diagnostics"
        };

        // The text after the first colon becomes Title. For example, "Sales:Credit Notes" gives
        // Title "Credit Notes", Heading "Credit Notes unavailable" and Module "Sales", with the
        // full key as SurfaceKey.
        foreach (var key in actionableSections)
        {
            sections[key] = overview with
            {
                Title = key[(key.IndexOf(':', StringComparison.Ordinal) + 1)..],
                Heading = key[(key.IndexOf(':', StringComparison.Ordinal) + 1)..] + " unavailable",
                Module = key.Split(':')[0],
                SurfaceKey = key
            };
        }

        // The settings factory adds its submenu sections with demo-company placeholder labels.
        SettingsWorkspaceFactory.AddSettingsSubmenuSections(
            sections,
            "Demo Company (AU)",
            "Demo company unavailable",
            "Demo backup unavailable",
            string.Empty);

        return sections;
    }

    /// <summary>
    /// Throws FileNotFoundException when no backup is found. A cached result is reused only when
    /// both the path and the last write time still match.
    /// </summary>
    public static GardeVoImportResult LoadDemoImportResult()
    {
        var backupPath = FindDemoBackupPath()
            ?? throw new FileNotFoundException($"Could not find {DemoBackupFileName}.");
        // The timestamp is read before the import runs. If the file is written during the import,
        // the stored stamp is older than the file, so the next call re-imports.
        var writeTimeUtc = File.GetLastWriteTimeUtc(backupPath);

        lock (DemoBackupCacheGate)
        {
            if (cachedDemoImportResult is not null
                && string.Equals(cachedDemoBackupPath, backupPath, StringComparison.Ordinal)
                && cachedDemoBackupWriteTimeUtc == writeTimeUtc)
            {
                return cachedDemoImportResult;
            }

            // This has to be worked out before the cache fields are overwritten. When the path or
            // time differs, the cached raw XML belongs to the old file and is dropped.
            var fileChanged = !string.Equals(cachedDemoBackupPath, backupPath, StringComparison.Ordinal)
                || cachedDemoBackupWriteTimeUtc != writeTimeUtc;
            // Task.Run moves the async import off the caller's synchronization context before
            // blocking on it. If the import throws, none of the cache fields have been changed
            // yet.
            cachedDemoImportResult = Task.Run(() => new GardeVoBackupImporter().ImportAsync(backupPath)).GetAwaiter().GetResult();
            cachedDemoBackupPath = backupPath;
            cachedDemoBackupWriteTimeUtc = writeTimeUtc;
            if (fileChanged)
            {
                cachedDemoRawXml = null;
            }

            return cachedDemoImportResult;
        }
    }

    /// <summary>
    /// Throws for a null, empty or whitespace argument. A later call with the same checksum and
    /// file name returns the cached result even if rawXml differs. If the import fails, Lazy keeps
    /// the exception and rethrows it for that key.
    /// </summary>
    public static GardeVoImportResult LoadImportResultFromRawXml(string rawXml, string sourceFileName, string sourceChecksumSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawXml);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceChecksumSha256);

        var cacheKey = sourceChecksumSha256 + ":" + sourceFileName;
        return RawImportResultCache.GetOrAdd(cacheKey, _ => new Lazy<GardeVoImportResult>(() =>
        {
            // The XML string is encoded as UTF-8 bytes. The stream is disposed only after
            // GetResult has waited for the import to finish.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rawXml));
            return Task
                .Run(() => new GardeVoBackupImporter().ImportAsync(stream, sourceFileName, sourceChecksumSha256))
                .GetAwaiter()
                .GetResult();
        })).Value;
    }

    /// <summary>
    /// Mirrors LoadDemoImportResult for the raw file text, sharing the same path and time fields. A
    /// file change clears the cached import result instead of the XML.
    /// </summary>
    public static string ReadDemoBackupRawXml()
    {
        var backupPath = FindDemoBackupPath()
            ?? throw new FileNotFoundException($"Could not find {DemoBackupFileName}.");
        var writeTimeUtc = File.GetLastWriteTimeUtc(backupPath);

        lock (DemoBackupCacheGate)
        {
            if (cachedDemoRawXml is not null
                && string.Equals(cachedDemoBackupPath, backupPath, StringComparison.Ordinal)
                && cachedDemoBackupWriteTimeUtc == writeTimeUtc)
            {
                return cachedDemoRawXml;
            }

            var fileChanged = !string.Equals(cachedDemoBackupPath, backupPath, StringComparison.Ordinal)
                || cachedDemoBackupWriteTimeUtc != writeTimeUtc;
            cachedDemoRawXml = File.ReadAllText(backupPath);
            cachedDemoBackupPath = backupPath;
            cachedDemoBackupWriteTimeUtc = writeTimeUtc;
            if (fileChanged)
            {
                cachedDemoImportResult = null;
            }

            return cachedDemoRawXml;
        }
    }

    /// <summary>
    /// Searches from the application base directory first, then from the current directory. Each
    /// one is walked upward to its root, and each level is checked for the file itself, then Data/
    /// and then inbound/. The first existing candidate wins, and null means none was found.
    /// </summary>
    private static string? FindDemoBackupPath()
    {
        foreach (var startDirectory in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var directory = new DirectoryInfo(startDirectory); directory is not null; directory = directory.Parent)
            {
                foreach (var candidate in new[]
                {
                    Path.Combine(directory.FullName, DemoBackupFileName),
                    Path.Combine(directory.FullName, "Data", DemoBackupFileName),
                    Path.Combine(directory.FullName, "inbound", DemoBackupFileName)
                })
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The N0 format uses the current culture, so under en-AU a count of 1234 reads "1,234
    /// records". A missing section reads "No source section".
    /// </summary>
    private static string SectionCount(GardeVoImportResult result, string sectionName)
    {
        return result.Sections.TryGetValue(sectionName, out var section)
            ? $"{section.RecordCount:N0} records"
            : "No source section";
    }

    /// <summary>
    /// A missing section counts as zero.
    /// </summary>
    private static int SectionRecordCount(GardeVoImportResult result, string sectionName)
    {
        return result.Sections.TryGetValue(sectionName, out var section) ? section.RecordCount : 0;
    }

    /// <summary>
    /// Returns "success" only when the section exists and holds at least one record.
    /// </summary>
    private static string SectionTone(GardeVoImportResult result, string sectionName)
    {
        return result.Sections.TryGetValue(sectionName, out var section) && section.RecordCount > 0
            ? "success"
            : "warning";
    }

    /// <summary>
    /// Keeps letters, digits, hyphens and underscores, then uppercases the result. For example,
    /// "inv 12/a" becomes "INV12A", and input with nothing kept becomes "UNSET".
    /// </summary>
    private static string SafeReferenceToken(string value)
    {
        var token = new string(value.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        return string.IsNullOrWhiteSpace(token) ? "UNSET" : token.ToUpperInvariant();
    }

    /// <summary>
    /// A non-blank number always wins. Otherwise ("INV", null, 42) gives "INV-42", and with no id
    /// gives "INV-unmapped".
    /// </summary>
    private static string DocumentReference(string prefix, string? number, int? gardeVoId)
    {
        if (!string.IsNullOrWhiteSpace(number))
        {
            return number;
        }

        return gardeVoId is null ? prefix + "-unmapped" : prefix + "-" + gardeVoId.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null id, or an id that is not in the map, both give "Unmapped contact".
    /// </summary>
    private static string ContactName(Guid? contactId, IReadOnlyDictionary<Guid, string> contactsById)
    {
        return contactId is not null && contactsById.TryGetValue(contactId.Value, out var name)
            ? name
            : "Unmapped contact";
    }

    private static string ContactType(GardeVoContactRecord contact)
    {
        return (contact.IsCustomer, contact.IsSupplier) switch
        {
            (true, true) => "Customer/Supplier",
            (true, false) => "Customer",
            (false, true) => "Supplier",
            _ => "Contact"
        };
    }

    /// <summary>
    /// The GardeVoId comes first when present. For example, an id of 42 gives "CON-42" through
    /// DocumentReference.
    /// </summary>
    internal static string ContactReference(GardeVoContactRecord contact)
    {
        if (contact.GardeVoId is not null)
        {
            return DocumentReference("CON", null, contact.GardeVoId);
        }

        // Without a GardeVoId, a XeroId gives its first 8 hex digits uppercased; otherwise a hash
        // of the source key is used so the reference still stays the same between runs.
        return contact.XeroId is null
            ? "CON-" + ComputeStableShortKey(contact.SourceKey)
            : "CON-" + contact.XeroId.Value.ToString("N")[..8].ToUpperInvariant();
    }

    /// <summary>
    /// Uses the same precedence as ContactReference. "N" formatting yields 32 hex digits, of which
    /// the first eight are uppercased. Without either id, a hash of SourceKey is used.
    /// </summary>
    private static string ItemReference(GardeVoItemRecord item)
    {
        if (item.GardeVoId is not null)
        {
            return DocumentReference("ITEM", null, item.GardeVoId);
        }

        return item.XeroId is null
            ? "ITEM-" + ComputeStableShortKey(item.SourceKey)
            : "ITEM-" + item.XeroId.Value.ToString("N")[..8].ToUpperInvariant();
    }

    /// <summary>
    /// Each element's text is looked up with an empty default. Blank values are dropped and
    /// case-insensitive duplicates are removed, keeping the first, before joining with ", ". The
    /// "No address in source" sentinel is what ContactLocation tests for.
    /// </summary>
    private static string JoinXmlAddress(string rawXml, IReadOnlyList<string> elementNames)
    {
        var parts = elementNames
            .Select(name => XmlText(rawXml, name, string.Empty))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return parts.Length == 0 ? "No address in source" : string.Join(", ", parts);
    }

    /// <summary>
    /// For city, region and country, the first non-blank element in each list is taken, physical
    /// before postal. When none are found, it falls back to the physical address, then the postal
    /// address, skipping any that start with the "No address" sentinel.
    /// </summary>
    private static string ContactLocation(string rawXml, string physicalAddress, string postalAddress)
    {
        var locationParts = new[]
        {
            FirstXmlText(rawXml, ["PhysicalCity", "PostalCity"], string.Empty),
            FirstXmlText(rawXml, ["PhysicalRegion", "PostalRegion"], string.Empty),
            FirstXmlText(rawXml, ["PhysicalCountry", "PostalCountry", "Country"], string.Empty)
        }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (locationParts.Length > 0)
        {
            return string.Join(", ", locationParts);
        }

        var address = physicalAddress.StartsWith("No address", StringComparison.OrdinalIgnoreCase)
            ? postalAddress
            : physicalAddress;
        return address.StartsWith("No address", StringComparison.OrdinalIgnoreCase) ? "No location in source" : address;
    }

    /// <summary>
    /// The earliest invoice date wins. With no dated invoices the date stays at default(DateTime),
    /// which gives the "no source transaction" wording. The interpolated date format uses the
    /// current culture for month names.
    /// </summary>
    private static string RelationshipSinceLabel(string role, IReadOnlyCollection<GardeVoInvoiceRecord> invoices)
    {
        var firstDate = invoices
            .Where(invoice => invoice.Date is not null)
            .Select(invoice => invoice.Date!.Value.Date)
            .OrderBy(date => date)
            .FirstOrDefault();

        return firstDate == default ? $"{role} since no source transaction" : $"{role} since {firstDate:dd MMM yyyy}";
    }

    /// <summary>
    /// The latest day is chosen, and an empty collection leaves default(DateTime), reported as "No
    /// source transactions". The output uses the invariant culture, for example "05 Mar 2024".
    /// </summary>
    private static string LastTransactionLabel(IReadOnlyCollection<DateTime> transactionDates)
    {
        var lastDate = transactionDates
            .Select(date => date.Date)
            .OrderByDescending(date => date)
            .FirstOrDefault();

        return lastDate == default ? "No source transactions" : lastDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    }

    private static string LastTransactionDetail(
        IReadOnlyCollection<GardeVoInvoiceRecord> salesInvoices,
        IReadOnlyCollection<GardeVoInvoiceRecord> purchaseBills,
        IReadOnlyCollection<DateTime> transactionDates)
    {
        // Repeats LastTransactionLabel's choice of the latest day, so the detail describes the
        // same date that the label shows.
        var lastDate = transactionDates
            .Select(date => date.Date)
            .OrderByDescending(date => date)
            .FirstOrDefault();

        if (lastDate == default)
        {
            return "No invoice, bill, or payment activity in the imported projection.";
        }

        // Counts invoices and bills whose date falls on that latest day. When neither matches, the
        // date is attributed to payment activity.
        var salesCount = salesInvoices.Count(invoice => invoice.Date?.Date == lastDate);
        var billCount = purchaseBills.Count(invoice => invoice.Date?.Date == lastDate);
        if (salesCount > 0 && billCount > 0)
        {
            return $"{salesCount:N0} sales invoice(s) and {billCount:N0} bill(s) on this date.";
        }

        if (salesCount > 0)
        {
            return $"{salesCount:N0} sales invoice(s) on this date.";
        }

        return billCount > 0 ? $"{billCount:N0} purchase bill(s) on this date." : "Payment activity on this date.";
    }

    /// <summary>
    /// Polynomial hash that starts at 17 and computes hash * 31 + char, wrapping silently under
    /// unchecked. It is repeatable across runs, unlike the per-process randomised
    /// string.GetHashCode. For example, "A" gives 17*31+65 = 592, which is "250" in hex.
    /// </summary>
    private static string ComputeStableShortKey(string value)
    {
        unchecked
        {
            var hash = 17;
            foreach (var character in value)
            {
                hash = (hash * 31) + character;
            }

            return Math.Abs(hash).ToString("X", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A blank status shows as "Local". Underscores become spaces and the text is lowercased before
    /// matching. Unknown values are title-cased, so "PART_PAID" becomes "Part Paid".
    /// </summary>
    private static string DisplayStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Local";
        }

        return status.Replace("_", " ", StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "authorised" => "Authorised",
            "paid" => "Paid",
            "active" => "Active",
            "draft" => "Draft",
            "submitted" => "Submitted",
            "voided" => "Voided",
            "deleted" => "Deleted",
            "archived" => "Archived",
            var value => AustralianCulture.TextInfo.ToTitleCase(value)
        };
    }

    /// <summary>
    /// Matches the raw status uppercased, not the DisplayStatus text, so "PART_PAID" and null both
    /// fall to "sync".
    /// </summary>
    private static string StatusTone(string? status)
    {
        return status?.ToUpperInvariant() switch
        {
            "AUTHORISED" or "PAID" or "ACTIVE" or "OK" => "success",
            "VOIDED" or "DELETED" or "ARCHIVED" => "danger",
            "DRAFT" or "SUBMITTED" => "warning",
            _ => "sync"
        };
    }

    /// <summary>
    /// Only draft, submitted, voided and deleted statuses decide the sent state. Any other status,
    /// or null, gives "Unknown".
    /// </summary>
    private static string SentState(GardeVoInvoiceRecord invoice) => invoice.Status?.ToUpperInvariant() switch
    {
        "DRAFT" or "SUBMITTED" => "NotSent",
        "VOIDED" or "DELETED" => "Closed",
        _ => "Unknown"
    };

    /// <summary>
    /// Skips payments with no invoice id and excludes only the "DELETED" status, compared
    /// case-insensitively. Amounts are summed per invoice, with a null amount counted as 0.
    /// </summary>
    private static Dictionary<Guid, decimal> BuildAuthorisedPaymentsByInvoiceId(IEnumerable<GardeVoPaymentRecord> payments)
    {
        return payments
            .Where(payment => payment.InvoiceId is not null)
            .Where(payment => !string.Equals(payment.Status, "DELETED", StringComparison.OrdinalIgnoreCase))
            .GroupBy(payment => payment.InvoiceId!.Value)
            .ToDictionary(group => group.Key, group => group.Sum(payment => payment.Amount ?? 0m));
    }

    /// <summary>
    /// Payment sums are looked up by the invoice's XeroId. For example, a total of 100, a recorded
    /// AmountPaid of 30, linked payments of 50 and a null AmountDue give paid 50 and due 50. A
    /// source AmountDue of 70 would stay 70, and any due of zero or less is clamped to 0.
    /// </summary>
    private static InvoiceSettlementProjection Settlement(
        GardeVoInvoiceRecord invoice,
        IReadOnlyDictionary<Guid, decimal> paymentsByInvoiceId)
    {
        var total = invoice.Total ?? 0m;
        var recordedPaid = invoice.AmountPaid ?? 0m;
        var paymentEvidencePaid = invoice.XeroId is not null
            && paymentsByInvoiceId.TryGetValue(invoice.XeroId.Value, out var linkedPayments)
                ? linkedPayments
                : 0m;
        var amountPaid = Math.Max(recordedPaid, paymentEvidencePaid);
        var amountDue = invoice.AmountDue ?? Math.Max(total - amountPaid, 0m);
        if (amountDue <= 0m)
        {
            amountDue = 0m;
        }

        return new InvoiceSettlementProjection(amountPaid, amountDue);
    }

    /// <summary>
    /// The switch arms are tried in order. "Voided" wins regardless of amounts. A "Paid" status
    /// that still has a balance falls through to the amount checks, and paid 0 with due 0 ends as
    /// "Unknown".
    /// </summary>
    private static string PaymentState(GardeVoInvoiceRecord invoice, InvoiceSettlementProjection settlement)
    {
        var due = settlement.AmountDue;
        var paid = settlement.AmountPaid;

        return DisplayStatus(invoice.Status) switch
        {
            "Voided" => "Voided",
            "Paid" when due <= 0m => "Paid",
            _ when paid <= 0m && due > 0m => "Unpaid",
            _ when paid > 0m && due > 0m => "PartPaid",
            _ when paid > 0m && due <= 0m => "Paid",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Paid, voided and deleted statuses close the item before any balance check. The overdue test
    /// compares against local DateTime.Today and is strict, so an item due today is still "Open".
    /// </summary>
    private static string DueState(GardeVoInvoiceRecord invoice, InvoiceSettlementProjection settlement)
    {
        var status = DisplayStatus(invoice.Status);
        if (status is "Paid" or "Voided" or "Deleted")
        {
            return "Closed";
        }

        if (settlement.AmountDue <= 0m)
        {
            return "No balance";
        }

        return invoice.DueDate is not null && invoice.DueDate.Value.Date < DateTime.Today ? "Overdue" : "Open";
    }

    /// <summary>
    /// A null amount shows as "-". The "C" format under en-AU turns 1234.5 into "$1,234.50". Any
    /// non-AUD code is appended, giving "$1,234.50 USD".
    /// </summary>
    private static string Money(decimal? amount, string currencyCode = "AUD")
    {
        if (amount is null)
        {
            return "-";
        }

        var formatted = amount.Value.ToString("C", AustralianCulture);
        return string.Equals(currencyCode, "AUD", StringComparison.OrdinalIgnoreCase)
            ? formatted
            : $"{formatted} {currencyCode}";
    }

    private static string SafeText(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Keywords are matched in the lowercased code, description and sales account code, and the
    /// checks run in order with the first match winning. "Project training" is therefore
    /// "Services", and "train" also matches "training". With no keyword, a blank sales account code
    /// gives "Unmapped".
    /// </summary>
    private static string ItemCategory(GardeVoItemRecord item)
    {
        var text = $"{item.Code} {item.Description} {item.SalesAccountCode}".ToLowerInvariant();
        if (text.Contains("support", StringComparison.Ordinal) || text.Contains("project", StringComparison.Ordinal))
        {
            return "Services";
        }

        if (text.Contains("train", StringComparison.Ordinal) || text.Contains("workshop", StringComparison.Ordinal))
        {
            return "Training";
        }

        if (text.Contains("golf", StringComparison.Ordinal) || text.Contains("shirt", StringComparison.Ordinal))
        {
            return "Inventory";
        }

        return string.IsNullOrWhiteSpace(item.SalesAccountCode) ? "Unmapped" : "General";
    }

    /// <summary>
    /// Keeps the first 12 characters, and returns shorter checksums unchanged.
    /// </summary>
    private static string ShortChecksum(string checksum) => checksum.Length <= 12 ? checksum : checksum[..12];

    private sealed partial record InvoiceSettlementProjection(decimal AmountPaid, decimal AmountDue);
}
