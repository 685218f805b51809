/*
 * Builds the Banking area of a demo accounting workspace from one import result, registering six
 * read-only sections (bank accounts, bank transactions, transfers, reconciliation, cash flow, bank
 * rules) in a caller-supplied dictionary. AddBankingSubmenuSections fills each section with rows
 * from the Build*Rows helpers, a small set of count or status metrics, and a five-entry inspector
 * from StandardInspector. The same status-card collection is handed to every section, so all six
 * share those card instances. Row lists and metric counts are computed separately from the same
 * import data, so a filter change has to be made in both places.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jalsavo.Domain;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Reporting;
using Avalonia.Threading;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Returns a new five-entry inspector collection on each call, so sections never share
    /// inspector instances. Only the first entry's text depends on category; the second and third
    /// entries take sourceEvidence and capability verbatim, and the last two are fixed text for
    /// every section.
    /// </summary>
    private static ObservableCollection<InspectorEventViewModel> StandardInspector(string category, string sourceEvidence, string capability)
        => new()
        {
            new InspectorEventViewModel("Summary", $"{category} summary updates when a row is selected.", "Projection"),
            new InspectorEventViewModel("Source evidence", sourceEvidence, "Evidence"),
            new InspectorEventViewModel("Capability", capability, "Mapped"),
            new InspectorEventViewModel("Local overlay", "Local overlays remain separate from imported source evidence.", "Overlay"),
            new InspectorEventViewModel("Sync/mapping", "Xero IDs are sidecar metadata, not Jalsavo primary identity.", "Sidecar")
        };
    /// <summary>
    /// Writes six entries into sections through the indexer, so any entry already stored under one
    /// of these keys is replaced rather than duplicated. The trial balance is used only for the
    /// bank-account rows, while the Guid-to-name lookups are passed through to BuildBankRows for
    /// the three transaction-based lists. Each section repeats its dictionary key as a constructor
    /// argument, and the two values should stay identical.
    /// </summary>
    private static void AddBankingSubmenuSections(
        IDictionary<string, WorkspaceSectionViewModel> sections,
        GardeVoImportResult result,
        ObservableCollection<StatusCardViewModel> cards,
        IReadOnlyDictionary<Guid, string> contactsById,
        IReadOnlyDictionary<Guid, string> accountsById,
        TrialBalanceReport trialBalance)
    {
        // The account metric counts result.Accounts through the IsBankAccount predicate, while the
        // rows come from BuildBankAccountRows with the trial balance. N0 formats counts with the
        // current culture's group separator, so 1234 shows as "1,234 imported" under an English
        // culture.
        sections["Banking:Bank Accounts"] = new WorkspaceSectionViewModel(
            "Banking", "Bank accounts",
            "Imported bank accounts with balances, source mapping, transaction counts, and read-only account activity.",
            "Bank account inspector",
            cards,
            BuildBankAccountRows(result, trialBalance),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Bank accounts", $"{result.Accounts.Count(IsBankAccount):N0} imported"),
                new("Bank transactions", $"{result.BankTransactions.Count:N0} imported"),
                new("Reconciliation", "Planned"),
                new("Source rule", "Imported bank account evidence is read-only")
            },
            StandardInspector("Bank account", "Bank account rows are imported account evidence plus trial-balance and bank transaction projections.", "Account editing and reconciliation are planned."),
            "Banking",
            "Banking:Bank Accounts",
            WorkspaceHarnessKind.EntityWorkspace,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.RegisterList,
            RowOpenBehaviorKind.OpenEntityWorkspace,
            "No bank accounts are available.",
            BulkActionModelKind.SelectionActions);

        // The reconciled and unreconciled metrics use complementary predicates, so together they
        // always add up to the total count shown in the first metric. For example, 10 transactions
        // with 3 reconciled show "3 marked reconciled" and "7 needs review".
        sections["Banking:Bank Transactions"] = new WorkspaceSectionViewModel(
            "Banking", "Bank transactions",
            "Imported bank transaction source rows with reconciliation state, contact, account, tax, and line-count evidence.",
            "Bank transaction inspector",
            cards,
            BuildBankRows(result.BankTransactions, contactsById, accountsById),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Bank transactions", $"{result.BankTransactions.Count:N0} imported"),
                new("Reconciled", $"{result.BankTransactions.Count(transaction => transaction.IsReconciled):N0} marked reconciled"),
                new("Unreconciled", $"{result.BankTransactions.Count(transaction => !transaction.IsReconciled):N0} needs review"),
                new("Workflow", "Classification and matching are planned")
            },
            StandardInspector("Bank transaction", "Imported bank transactions are immutable source evidence.", "Classification, matching, split, transfer, and reconcile workflows are planned."),
            "Banking",
            "Banking:Bank Transactions",
            WorkspaceHarnessKind.ReviewQueue,
            OperationsRailHarnessKind.QueueRail,
            ListHarnessKind.WorkQueueList,
            RowOpenBehaviorKind.LoadReviewPane,
            "No bank transactions are available.",
            BulkActionModelKind.BatchWorkflow);

        // A row counts as a transfer when its Type, passed through SafeText, contains "TRANSFER"
        // ignoring case. Because this is a substring test, a type such as "Transfer" or
        // "BANK-TRANSFER" both match. The same predicate is written again inside the Transfers
        // metric, and the two copies must stay in step or the count will disagree with the list.
        sections["Banking:Transfers"] = new WorkspaceSectionViewModel(
            "Banking", "Bank transfers",
            "Imported transfer-like bank transactions where the source transaction type indicates a transfer.",
            "Transfer inspector",
            cards,
            BuildBankRows(result.BankTransactions.Where(transaction => SafeText(transaction.Type, string.Empty).Contains("TRANSFER", StringComparison.OrdinalIgnoreCase)), contactsById, accountsById),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Transfers", $"{result.BankTransactions.Count(transaction => SafeText(transaction.Type, string.Empty).Contains("TRANSFER", StringComparison.OrdinalIgnoreCase)):N0} source row(s)"),
                new("Matching", "Planned"),
                new("Source rule", "Read-only evidence")
            },
            StandardInspector("Bank transfer", "Transfer rows are source bank transaction evidence when present.", "Transfer matching/reconciliation is planned."),
            "Banking",
            "Banking:Transfers",
            WorkspaceHarnessKind.ReconciliationWorkspace,
            OperationsRailHarnessKind.ActionRail,
            ListHarnessKind.WorkQueueList,
            RowOpenBehaviorKind.LoadReviewPane,
            "No bank transfers are available.",
            BulkActionModelKind.BatchWorkflow);

        // Lists only transactions whose IsReconciled is false, which is the same predicate behind
        // the Unreconciled metric here and in the bank-transactions section. With 10 transactions
        // of which 3 are reconciled, the queue holds 7 rows and the metric reads "7 source
        // row(s)".
        sections["Banking:Reconciliation"] = new WorkspaceSectionViewModel(
            "Banking", "Reconciliation",
            "Read-only reconciliation queue projection. Matching and reconciliation decisions are planned local overlays.",
            "Reconciliation inspector",
            cards,
            BuildBankRows(result.BankTransactions.Where(transaction => !transaction.IsReconciled), contactsById, accountsById),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Unreconciled", $"{result.BankTransactions.Count(transaction => !transaction.IsReconciled):N0} source row(s)"),
                new("Match invoice/bill/payment", "Planned"),
                new("Create spend/receive money", "Planned")
            },
            StandardInspector("Reconciliation", "Unreconciled rows can be inspected as source evidence.", "Reconciliation overlays are Phase 7."),
            "Banking",
            "Banking:Reconciliation",
            WorkspaceHarnessKind.ReconciliationWorkspace,
            OperationsRailHarnessKind.ActionRail,
            ListHarnessKind.WorkQueueList,
            RowOpenBehaviorKind.LoadReviewPane,
            "No unreconciled bank transactions are available.",
            BulkActionModelKind.BatchWorkflow);

        // Unlike the other five sections, this one passes Unspecified for every harness, row-open
        // and bulk-action kind and an empty empty-state message. Its rows come from
        // BuildBankCashFlowRows applied to the whole import result rather than to a filtered
        // transaction list.
        sections["Banking:Cash Flow"] = new WorkspaceSectionViewModel(
            "Banking", "Cash flow",
            "Cash-flow projection from imported bank transaction totals. This is not a forecast or posted-ledger cash-flow report.",
            "Cash-flow inspector",
            cards,
            BuildBankCashFlowRows(result),
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Basis", "Imported bank transactions"),
                new("Forecasting", "Planned"),
                new("Report export", "Planned")
            },
            StandardInspector("Cash flow", "Rows summarize imported bank transaction evidence.", "Forecasting and export are planned.")
            ,"Banking"
            ,"Banking:Cash Flow"
            ,WorkspaceHarnessKind.Unspecified
            ,OperationsRailHarnessKind.Unspecified
            ,ListHarnessKind.Unspecified
            ,RowOpenBehaviorKind.Unspecified
            ,""
            ,BulkActionModelKind.Unspecified);

        // No rule data is read from the import, so the list is never empty: it always holds one
        // static "BANK-RULES" placeholder row. The rule count is fixed at "0 local rules" and does
        // not depend on the bank transactions.
        sections["Banking:Bank Rules"] = new WorkspaceSectionViewModel(
            "Banking", "Bank rules",
            "Bank rule automation is planned. No rule records are imported or executed in this phase.",
            "Bank rule inspector",
            cards,
            new ObservableCollection<WorkItemRowViewModel>
            {
                new("BANK-RULES", "No local bank rules", "All bank accounts", "Priority -", "Planned", "warning", "No conditions configured", "No action account", "No tax default", "0 matches", "-", "-", "Rule authoring planned", "NotMapped", "Planned")
            },
            new ObservableCollection<DetailMetricViewModel>
            {
                new("Rules", "0 local rules"),
                new("Automation", "Planned"),
                new("Source rule", "No fake rules are inferred from bank transactions")
            },
            StandardInspector("Bank rule", "No bank rule source model is imported.", "Bank rule authoring is planned."),
            "Banking",
            "Banking:Bank Rules",
            WorkspaceHarnessKind.EntityWorkspace,
            OperationsRailHarnessKind.SelectionRail,
            ListHarnessKind.RegisterList,
            RowOpenBehaviorKind.OpenEntityWorkspace,
            "No bank rules are available.",
            BulkActionModelKind.SelectionActions);
    }
}
