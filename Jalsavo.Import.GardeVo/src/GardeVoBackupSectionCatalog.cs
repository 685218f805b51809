/*
 * Lists the section names a backup may contain and, for each, the element name its individual
 * records are expected to carry. Keys match case-sensitively, because the dictionary is built with
 * the default string comparer. A null value marks a section that is known but has no per-record
 * element name, such as the metadata, Reports and organisation sections. A lookup's value alone
 * cannot tell such a section apart from an unknown one, so test for the key's presence instead.
 */
using System.Collections.Generic;

namespace Jalsavo.Import.GardeVo;

public static class GardeVoBackupSectionCatalog
{
    /// <summary>
    /// Plural section names usually map to singular element names, but no fixed rule applies:
    /// StoredReports expects Report, PayrollSalaryAndWages keeps its own name, and the fixed-asset
    /// sections expect a prefixed element name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KnownSections =
        new Dictionary<string, string>
        {
            ["GardeVoMetadata"] = null,
            ["Accounts"] = "Account",
            ["BatchPayments"] = "BatchPayment",
            ["BankTransactions"] = "BankTransaction",
            ["Contacts"] = "Contact",
            ["CreditNotes"] = "CreditNote",
            ["Currencies"] = "Currency",
            ["Employees"] = "Employee",
            ["FixedAssetSnapshots"] = "XeroFixedAssetSnapshot",
            ["FixedAssetDetails"] = "XeroFixedAssetDetail",
            ["Invoices"] = "Invoice",
            ["Items"] = "Item",
            ["Journals"] = "Journal",
            ["ManualJournals"] = "ManualJournal",
            ["Payments"] = "Payment",
            ["PayrollEmployees"] = "PayrollEmployee",
            ["PayrollEmployeeBankAccounts"] = "PayrollEmployeeBankAccount",
            ["PayrollPayRuns"] = "PayrollPayRun",
            ["PayrollPayslips"] = "PayrollPayslip",
            ["PayrollSalaryAndWages"] = "PayrollSalaryAndWages",
            ["PayrollPayItems"] = "PayrollPayItem",
            ["PayrollCalendars"] = "PayrollCalendar",
            ["PayrollTimesheets"] = "PayrollTimesheet",
            ["PayrollTimesheetLines"] = "PayrollTimesheetLine",
            ["PayrollLeaveApplications"] = "PayrollLeaveApplication",
            ["PayrollPayTemplates"] = "PayrollPayTemplate",
            ["PayrollSettings"] = "PayrollSetting",
            ["PurchaseOrders"] = "PurchaseOrder",
            ["Projects"] = "Project",
            ["ProjectTasks"] = "ProjectTask",
            ["ProjectTimeEntries"] = "ProjectTimeEntry",
            ["ProjectExpenses"] = "ProjectExpense",
            ["ProjectUsers"] = "ProjectUser",
            ["Quotes"] = "Quote",
            ["Receipts"] = "Receipt",
            ["StoredReports"] = "Report",
            ["Reports"] = null,
            ["RepeatingInvoices"] = "RepeatingInvoice",
            ["TrackingCategories"] = "TrackingCategory",
            ["TaxRates"] = "TaxRate",
            ["XeroUsers"] = "XeroUser",
            ["XeroOrganisation"] = null
        };
}
