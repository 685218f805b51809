using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The reports workspaces: the period a report runs for, its rows and totals from the company's
/// ledger (the imported backup's journals and the entries posted in this company file), and the
/// drill-downs from a row.
/// </summary>
public partial class MainWindowViewModel
{
    private const string ImportedLedgerLayer = "Imported source";
    private const string LocalLedgerLayer = "Local posted";
    /// <summary>
    /// Lines on this account code are handled as tax postings rather than as net amounts.
    /// </summary>
    private const string TaxAccountCode = "820";
    /// <summary>
    /// These type lists are checked with exact, case-sensitive matches against account types.
    /// </summary>
    private static readonly string[] IncomeAccountTypes = ["REVENUE", "SALES", "OTHERINCOME"];
    private static readonly string[] ProfitAndLossAccountTypes = ["REVENUE", "SALES", "OTHERINCOME", "DIRECTCOSTS", "EXPENSE", "OVERHEADS", "DEPRECIATN"];
    private static readonly string[] AssetAccountTypes = ["BANK", "CURRENT", "FIXED", "NONCURRENT", "INVENTORY", "PREPAYMENT"];
    private static readonly string[] DocumentSourceTypes = ["ACCREC", "ACCPAY", "ACCRECCREDIT", "ACCPAYCREDIT"];

    /// <summary>
    /// Rows are records, so two rows with equal values would be one key under value equality.
    /// Matching by reference keeps each displayed row tied to its own ledger line.
    /// </summary>
    private readonly Dictionary<ReportHarnessTableRowViewModel, LedgerActivityLine> _simpleReportSources = new(ReferenceEqualityComparer.Instance);
    private object? _reportImportDatabase;
    private GardeVoImportResult? _reportImportResult;
    private bool _simpleReportRefreshing;

    public ObservableCollection<ReportHarnessTableRowViewModel> SimpleReportRows { get; } = [];

    public ObservableCollection<ReportHarnessKpiCardViewModel> SimpleReportKpis { get; } = [];

    public IReadOnlyList<string> SimpleReportColumns { get; private set; } = [];

    public IReadOnlyList<string> SimpleReportPeriodOptions { get; } = ["This month", "Last month", "This quarter", "This financial year", "Custom"];

    public IReadOnlyList<string> SimpleReportBasisOptions { get; } = ["Accrual", "Cash"];

    public IReadOnlyList<string> SimpleReportTaxModeOptions { get; } =
        [SimpleReportTaxModes.Review, SimpleReportTaxModes.SalesOutputTax, SimpleReportTaxModes.PurchasesInputTax, SimpleReportTaxModes.Adjustments, SimpleReportTaxModes.Exceptions];

    /// <summary>
    /// The range is worked out again from today's date on every read.
    /// </summary>
    public DateTime SimpleReportRangeStart => ReportPeriodRange(SimpleReportPeriod, DateTime.Today, SimpleReportFromDatePickerDate, SimpleReportToDatePickerDate).Start;

    public DateTime SimpleReportRangeEnd => ReportPeriodRange(SimpleReportPeriod, DateTime.Today, SimpleReportFromDatePickerDate, SimpleReportToDatePickerDate).End;

    /// <summary>
    /// Balance reports run as at the picked date, or the end of the period when none is picked.
    /// </summary>
    public DateTime SimpleReportAsAtDate => SimpleReportAsAtDatePickerDate?.Date ?? SimpleReportRangeEnd;

    public bool IsSimpleProfitAndLossReportVisible => CurrentSectionKey == ReportRouteRegistry.ProfitAndLossRoute;

    public bool IsSimpleBalanceSheetReportVisible => CurrentSectionKey == ReportRouteRegistry.BalanceSheetRoute;

    public bool IsSimpleTrialBalanceReportVisible => CurrentSectionKey == ReportRouteRegistry.TrialBalanceRoute;

    public bool IsSimpleStandardFinancialStatementReportVisible => IsSimpleProfitAndLossReportVisible || IsSimpleBalanceSheetReportVisible || IsSimpleTrialBalanceReportVisible;

    public bool IsSimpleGeneralLedgerReportVisible => CurrentSectionKey is ReportRouteRegistry.GeneralLedgerRoute or ReportRouteRegistry.AccountTransactionsRoute;

    public bool IsSimpleTaxReportVisible => CurrentSectionKey is ReportRouteRegistry.TaxReportsRoute or ReportRouteRegistry.SalesTaxSummaryRoute or ReportRouteRegistry.PurchaseTaxSummaryRoute;

    public bool IsSalesByCustomerReportVisible => CurrentSectionKey == ReportRouteRegistry.SalesByCustomerRoute;

    public bool IsSimpleReportTableVisible => IsSimpleGeneralLedgerReportVisible || IsSimpleTaxReportVisible || IsSalesByCustomerReportVisible;

    public bool IsSimpleReportVisible => IsCompanyOpen && (IsSimpleStandardFinancialStatementReportVisible || IsSimpleReportTableVisible);

    /// <summary>
    /// The range a period stands for on a given day. The financial year runs from the month the
    /// company file's header holds, or from 1 July; a custom period takes the picked dates.
    /// </summary>
    internal (DateTime Start, DateTime End) ReportPeriodRange(string? period, DateTime today, DateTimeOffset? from, DateTimeOffset? to)
    {
        var month = new DateTime(today.Year, today.Month, 1);
        // The quarter starts in month 1, 4, 7 or 10. For month 8, (8 - 1) / 3 * 3 + 1 gives 7.
        var quarter = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        var startMonth = CompanyHeader()?.FinancialYearStartMonth ?? 7;
        // If this month comes before the start month, the year began in the previous calendar
        // year. In March, with a start month of 7, the year began in July of last year.
        var year = new DateTime(today.Month >= startMonth ? today.Year : today.Year - 1, startMonth, 1);
        return period switch
        {
            "This month" => (month, month.AddMonths(1).AddDays(-1)),
            "Last month" => (month.AddMonths(-1), month.AddDays(-1)),
            "This quarter" => (quarter, quarter.AddMonths(3).AddDays(-1)),
            "Custom" => (from?.Date ?? year, to?.Date ?? today.Date),
            _ => (year, year.AddYears(1).AddDays(-1)),
        };
    }

    partial void OnSimpleReportPeriodChanged(string value)
    {
        ReportPeriodSelection.Apply(this, value);
        RefreshSimpleReport();
    }

    partial void OnSimpleReportFromDatePickerDateChanged(DateTimeOffset? value)
    {
        ReportPeriodSelection.DateEdited(this, value);
        RefreshSimpleReport();
    }

    partial void OnSimpleReportToDatePickerDateChanged(DateTimeOffset? value)
    {
        ReportPeriodSelection.DateEdited(this, value);
        RefreshSimpleReport();
    }

    partial void OnSimpleReportAsAtDatePickerDateChanged(DateTimeOffset? value) => RefreshSimpleReport();

    partial void OnSimpleReportAccountingBasisChanged(string value) => RefreshSimpleReport();

    partial void OnSimpleReportAccountFilterChanged(string value) => RefreshSimpleReport();

    partial void OnSimpleReportTaxModeChanged(string value) => RefreshSimpleReport();

    [RelayCommand]
    private void OpenSimpleReportPrimaryDrilldown(ReportHarnessTableRowViewModel? row) => OpenSimpleReportDrilldown(row, row?.PrimaryDrilldown);

    [RelayCommand]
    private void OpenSimpleReportSecondaryDrilldown(ReportHarnessTableRowViewModel? row) => OpenSimpleReportDrilldown(row, row?.SecondaryDrilldown);

    /// <summary>
    /// An account row opens its ledger activity; a ledger line opens the section of its source
    /// document, searched for its reference; a customer row opens the customer or its invoices.
    /// </summary>
    private void OpenSimpleReportDrilldown(ReportHarnessTableRowViewModel? row, string? target)
    {
        if (row is null)
        {
            return;
        }

        // Only general ledger rows have a source line. For other rows, "SourceDocument" finds no
        // line, falls to the default case and opens nothing.
        _simpleReportSources.TryGetValue(row, out var line);
        var (section, search) = target switch
        {
            "GeneralLedger" => (ReportRouteRegistry.GeneralLedgerRoute, null),
            "AccountTransactions" => (ReportRouteRegistry.AccountTransactionsRoute, null),
            "SourceDocument" when line is not null => (SourceSectionFor(line.SourceType), line.SourceReference),
            "Evidence" => ("Evidence:Timeline", line?.SourceReference ?? row.Reference),
            "Contact" => ("Contacts", row.Title),
            "Invoices" => ("Sales", row.Title),
            _ => (string.Empty, null),
        };
        // An unknown target, or a source document with no line, leaves the current section
        // unchanged.
        if (section.Length == 0)
        {
            return;
        }

        if (target is "GeneralLedger" or "AccountTransactions")
        {
            // The account filter is set before switching, so the ledger or transactions view opens
            // on this row's code.
            SimpleReportAccountFilter = row.Reference;
        }

        SetCurrentSection(section);
        if (!string.IsNullOrWhiteSpace(search))
        {
            SearchText = search;
        }
    }

    /// <summary>
    /// Source types are compared in upper case. Null or unlisted types open the Ledger section.
    /// </summary>
    private static string SourceSectionFor(string? sourceType) => sourceType?.ToUpperInvariant() switch
    {
        "ACCREC" or "ACCRECCREDIT" or "ACCRECPAYMENT" or "SALESINVOICE" => "Sales",
        "ACCPAY" or "ACCPAYCREDIT" or "ACCPAYPAYMENT" or "PURCHASEBILL" => "Purchases",
        "CASHREC" or "CASHPAID" or "TRANSFER" => "Banking",
        _ => "Ledger",
    };

    /// <summary>
    /// Rebuilds the open report for its period, basis and filters. Options set here for the first
    /// time raise their own refresh, which the guard folds into this one.
    /// </summary>
    private void RefreshSimpleReport()
    {
        // These flags depend on the current section, so they are announced on every refresh.
        foreach (var name in new[] { nameof(IsSimpleProfitAndLossReportVisible), nameof(IsSimpleBalanceSheetReportVisible), nameof(IsSimpleTrialBalanceReportVisible), nameof(IsSimpleStandardFinancialStatementReportVisible), nameof(IsSimpleGeneralLedgerReportVisible), nameof(IsSimpleTaxReportVisible), nameof(IsSalesByCustomerReportVisible), nameof(IsSimpleReportTableVisible), nameof(IsSimpleReportVisible) })
        {
            OnPropertyChanged(name);
        }

        // Setting the period or basis below raises its own change handler, which re-enters here.
        // The flag turns that nested call into a no-op, so the report is built once, by this call.
        // Visibility is announced above, before the guard, so the views follow a section change
        // even when nothing is rebuilt.
        if (_simpleReportRefreshing || !IsSimpleReportVisible || _companyFileDatabase is null)
        {
            return;
        }

        _simpleReportRefreshing = true;
        try
        {
            SimpleReportAccountingBasis ??= "Accrual";
            if (SimpleReportPeriod is null)
            {
                SimpleReportPeriod = "This financial year";
            }

            BuildSimpleReport();
        }
        finally
        {
            _simpleReportRefreshing = false;
        }
    }

    private void BuildSimpleReport()
    {
        SimpleReportRows.Clear();
        SimpleReportKpis.Clear();
        _simpleReportSources.Clear();
        var result = ReportImportResult();
        var ledger = ReportLedgerLines(result);
        var (start, end, asAt) = (SimpleReportRangeStart, SimpleReportRangeEnd, SimpleReportAsAtDate);
        var title = CurrentSectionKey.Split(':').Last();
        var balanceReport = IsSimpleBalanceSheetReportVisible || IsSimpleTrialBalanceReportVisible;
        // Only profit and loss and tax reports honour the chosen basis. Balance sheet, trial
        // balance and ledger reports always say accrual.
        var basis = IsSimpleProfitAndLossReportVisible || IsSimpleTaxReportVisible ? SimpleReportAccountingBasis : "Accrual";
        SimpleReportTitle = title;
        SimpleReportBreadcrumb = "Reports / " + title;
        SimpleReportSubtitle = (balanceReport ? $"As at {asAt:dd MMM yyyy}" : $"{start:dd MMM yyyy} to {end:dd MMM yyyy}") + $" · {basis} basis";
        SimpleReportGeneratedAt = "Generated " + DateTime.Now.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        // The counts cover the whole ledger, before the account filter is applied.
        SimpleReportActionSummary = $"From the company's ledger: {ledger.Count(line => line.SourceLayer == ImportedLedgerLayer):N0} imported and {ledger.Count(line => line.SourceLayer == LocalLedgerLayer):N0} locally posted journal lines.";
        var filtered = ledger.Where(line => MatchesAccountFilter(line, SimpleReportAccountFilter)).ToArray();
        if (IsSimpleProfitAndLossReportVisible)
        {
            // On the cash basis each line is scaled by the paid share of its document. For
            // example, an invoice of 1000 with 250 paid and nothing credited gives a factor of
            // 0.25, so a 400 income line counts as 100.
            BuildProfitAndLoss(filtered.Where(line => line.Date >= start && line.Date <= end).Select(line => basis == "Cash" ? line with { Amount = RoundReportMoney(line.Amount * CashBasisFactor(line, result)) } : line));
        }
        else if (IsSimpleBalanceSheetReportVisible)
        {
            BuildBalanceSheet(filtered.Where(line => line.Date <= asAt), asAt);
        }
        else if (IsSimpleTrialBalanceReportVisible)
        {
            // Balances run to the as-at date, while the movement column starts at the period
            // start.
            BuildTrialBalance(filtered.Where(line => line.Date <= asAt), start);
        }
        else if (IsSimpleGeneralLedgerReportVisible)
        {
            BuildGeneralLedger(filtered, start, end);
        }
        else if (IsSimpleTaxReportVisible)
        {
            // The tax report gets the whole ledger, not the filtered one, so the account filter
            // has no effect on it.
            BuildTaxReport(result, ledger, start, end, basis == "Cash" ? TaxBasis.Cash : TaxBasis.Accrual);
        }
        else
        {
            BuildSalesByCustomer(result, start, end);
        }

        // The columns property has no change notification of its own, so the change is announced
        // here once, after whichever builder ran.
        OnPropertyChanged(nameof(SimpleReportColumns));
    }

    private void BuildProfitAndLoss(IEnumerable<LedgerActivityLine> lines)
    {
        SimpleReportColumns = [];
        var accounts = AccountBalances(lines.Where(IsProfitAndLossLine));
        // Ledger amounts are positive for debits, so income, a credit, is negated to show as a
        // positive figure.
        var income = AddAccountSection(accounts.Where(account => IncomeAccountTypes.Contains(account.Type)), -1m, "Total Income");
        var costOfSales = AddAccountSection(accounts.Where(account => account.Type == "DIRECTCOSTS"), 1m, "Total Cost of Sales");
        SimpleReportRows.Add(TotalRow("Gross Profit", income - costOfSales));
        // Operating expenses take every profit and loss type that is neither income nor direct
        // costs.
        var expenses = AddAccountSection(accounts.Where(account => !IncomeAccountTypes.Contains(account.Type) && account.Type != "DIRECTCOSTS"), 1m, "Total Operating Expenses");
        SimpleReportRows.Add(TotalRow("Net Profit", income - costOfSales - expenses));
        AddKpis(("Income", income), ("Expenses", costOfSales + expenses), ("Net profit", income - costOfSales - expenses));
    }

    /// <summary>
    /// Assets show their debit balances, liabilities and equity their credit balances; profit
    /// and loss up to the date stands in equity as this year's earnings and the years before.
    /// </summary>
    private void BuildBalanceSheet(IEnumerable<LedgerActivityLine> lines, DateTime asAt)
    {
        SimpleReportColumns = [];
        var all = lines.ToArray();
        // Profit and loss accounts are kept out of the balance sheet sections. Their net comes
        // back as the two earnings rows below.
        var accounts = AccountBalances(all.Where(line => !IsProfitAndLossLine(line)));
        var assets = AddAccountSection(accounts.Where(account => AssetAccountTypes.Contains(account.Type)), 1m, "Total Assets");
        // Every account that is neither an asset type nor EQUITY is listed as a liability. This
        // includes accounts whose type is null or not in the list.
        var liabilities = AddAccountSection(accounts.Where(account => !AssetAccountTypes.Contains(account.Type) && account.Type != "EQUITY"), -1m, "Total Liabilities");
        SimpleReportRows.Add(TotalRow("Net Assets", assets - liabilities));
        // The financial year is taken as at the report date, so earnings split at the start of the
        // year that contains asAt.
        var yearStart = ReportPeriodRange("This financial year", asAt, null, null).Start;
        var earnings = all.Where(IsProfitAndLossLine).ToArray();
        // Earnings are the negated sum of profit and loss lines, so a profit shows positive.
        var priorEarnings = RoundReportMoney(-earnings.Where(line => line.Date < yearStart).Sum(line => line.Amount));
        var currentEarnings = RoundReportMoney(-earnings.Where(line => line.Date >= yearStart).Sum(line => line.Amount));
        // Equity gets no total row of its own, because its total must include the earnings rows
        // added after it.
        var equity = AddAccountSection(accounts.Where(account => account.Type == "EQUITY"), -1m, null);
        SimpleReportRows.Add(TotalRow("Retained Earnings", priorEarnings));
        SimpleReportRows.Add(TotalRow("Current Year Earnings", currentEarnings));
        SimpleReportRows.Add(TotalRow("Total Equity", equity + priorEarnings + currentEarnings));
        AddKpis(("Assets", assets), ("Liabilities", liabilities), ("Equity", equity + priorEarnings + currentEarnings));
    }

    private void BuildTrialBalance(IEnumerable<LedgerActivityLine> lines, DateTime periodStart)
    {
        SimpleReportColumns = [];
        var all = lines.ToArray();
        foreach (var account in AccountBalances(all))
        {
            // The lines already stop at the as-at date, so the movement runs from the period start
            // to that date.
            var movement = RoundReportMoney(all.Where(line => line.AccountCode == account.Code && line.Date >= periodStart).Sum(line => line.Amount));
            // A positive balance goes in the debit column and a negative one in the credit column
            // as a positive amount.
            SimpleReportRows.Add(AccountRow(account.Code, account.Name, account.Balance, Math.Max(account.Balance, 0m), Math.Max(-account.Balance, 0m)) with { Cell6 = MoneyDisplay(movement) });
            var listed = GetSectionRows(CurrentSectionKey).FirstOrDefault(row => row.Reference == account.Code);
            // The account is also written into the section's work items. An existing row keeps its
            // other fields and only its amounts are replaced.
            InsertOrReplaceWorkItem(CurrentSectionKey, (listed ?? new WorkItemRowViewModel(account.Code, account.Name, SafeText(account.Type, "Account"), string.Empty, "Has balance", "sync"))
                with { Amount = MoneyDisplay(account.Balance), AmountPaid = MoneyDisplay(Math.Max(account.Balance, 0m)), AmountDue = MoneyDisplay(Math.Max(-account.Balance, 0m)) });
        }

        // Debits and credits are summed before the total row is added, so the total is not counted
        // in itself.
        var debits = RoundReportMoney(SimpleReportRows.Sum(row => row.GrossAmount));
        var credits = RoundReportMoney(SimpleReportRows.Sum(row => row.CreditAmount));
        SimpleReportRows.Add(TotalRow("Total", debits - credits) with { GrossAmount = debits, CreditAmount = credits, Cell4 = MoneyDisplay(debits), Cell5 = MoneyDisplay(credits), Cell6 = string.Empty });
        AddKpis(("Total debits", debits), ("Total credits", credits), ("Variance", debits - credits));
    }

    /// <summary>
    /// Each account's lines in the period, its running balance starting from the balance brought
    /// forward when opening balances are included.
    /// </summary>
    private void BuildGeneralLedger(IReadOnlyList<LedgerActivityLine> lines, DateTime start, DateTime end)
    {
        SimpleReportColumns = ["Date", "Account", "Source", "Journal", "Layer", "Description", "Debit", "Credit", "Balance"];
        // Each account's balance brought forward is the sum of its lines before the start. It is
        // keyed with an empty string for a missing code, matching the code substituted below.
        var running = SimpleReportIncludeOpeningBalances
            ? lines.Where(line => line.Date < start).GroupBy(line => line.AccountCode ?? string.Empty).ToDictionary(group => group.Key, group => RoundReportMoney(group.Sum(line => line.Amount)))
            : new Dictionary<string, decimal>();
        // Lines are ordered by account, then date, then journal number, so each account's running
        // balance builds up in order.
        foreach (var line in lines.Where(line => line.Date >= start && line.Date <= end).OrderBy(line => line.AccountCode, StringComparer.Ordinal).ThenBy(line => line.Date).ThenBy(line => line.JournalNumber))
        {
            var row = ToGeneralLedgerRow(line with { AccountCode = line.AccountCode ?? string.Empty }, running);
            // The original line is stored, not the copy with the substituted code, so a drill-down
            // sees the source as imported or posted.
            _simpleReportSources[row] = line;
            SimpleReportRows.Add(row);
        }

        AddKpis(("Total debits", SimpleReportRows.Sum(row => row.GrossAmount)), ("Total credits", SimpleReportRows.Sum(row => row.CreditAmount)));
    }

    private void BuildTaxReport(GardeVoImportResult result, IReadOnlyList<LedgerActivityLine> ledger, DateTime start, DateTime end, TaxBasis basis)
    {
        var mode = CurrentSectionKey switch
        {
            ReportRouteRegistry.SalesTaxSummaryRoute => TaxReportMode.SalesOutputTax,
            ReportRouteRegistry.PurchaseTaxSummaryRoute => TaxReportMode.PurchasesInputTax,
            _ => GstReportViewModel.ModeFor(SimpleReportTaxMode),
        };
        var inPeriod = ledger.Where(line => line.Date >= start && line.Date <= end).ToArray();
        var report = new GstReportViewModel(mode, SimpleReportTaxJurisdiction, start, end, basis, SalesByCustomerCurrencyCode, TaxDetailLines(result, inPeriod, basis), TaxAdjustments(inPeriod)).Report;
        // The KPI cards copy the subtitle when they are added, so the tax profile label has to be
        // appended before AddKpis.
        SimpleReportSubtitle += " · " + report.Profile.BasMappingLabel;
        if (mode is TaxReportMode.Adjustments)
        {
            SimpleReportColumns = ["Date", "Type", "Reference", "Description", "Net", "Tax", "Reason", "Status", "Filing"];
            report.Adjustments.Select(ToTaxAdjustmentRow).ToList().ForEach(SimpleReportRows.Add);
        }
        else if (mode is TaxReportMode.Exceptions)
        {
            SimpleReportColumns = ["Severity", "Date", "Document", "Reference", "Contact", "Issue", "Amount", "Suggested action", "Source"];
            report.Exceptions.Select(ToTaxExceptionRow).ToList().ForEach(SimpleReportRows.Add);
        }
        else if (mode is TaxReportMode.SalesOutputTax or TaxReportMode.PurchasesInputTax)
        {
            SimpleReportColumns = ["Tax rate", "Code", "Documents", "Net", "Tax", "Gross", "Credit notes", "Effective rate", "Exceptions"];
            foreach (var rate in mode is TaxReportMode.SalesOutputTax ? report.SalesOutputTax : report.PurchasesInputTax)
            {
                SimpleReportRows.Add(new ReportHarnessTableRowViewModel(rate.TaxRateCode, rate.TaxRateName, rate.TaxRateCode, 0m, rate.GrossAmount, 0m, rate.TaxAmount, rate.DocumentCount, rate.EffectiveRate, null, string.Empty, string.Empty)
                {
                    TaxAmount = rate.TaxAmount,
                    Cell3 = rate.DocumentCount.ToString("N0", CultureInfo.InvariantCulture),
                    Cell4 = MoneyDisplay(rate.NetAmount),
                    Cell5 = MoneyDisplay(rate.TaxAmount),
                    Cell6 = MoneyDisplay(rate.GrossAmount),
                    Cell7 = $"{rate.CreditNoteCount:N0} ({MoneyDisplay(rate.CreditNoteAmount)})",
                    Cell8 = $"{rate.EffectiveRate:0.00}%",
                    Cell9 = rate.ExceptionCount.ToString("N0", CultureInfo.InvariantCulture),
                });
            }
        }
        else
        {
            // The filing box view is padded with blank headers to keep nine columns, like the
            // other tax views.
            SimpleReportColumns = ["Box", "Label", "Amount", "Detail", "Status", "", "", "", ""];
            foreach (var box in report.FilingBoxes)
            {
                SimpleReportRows.Add(new ReportHarnessTableRowViewModel(box.Code, box.Label, box.Code, 0m, 0m, 0m, box.Amount, 1, 0m, null, string.Empty, string.Empty)
                {
                    Cell1 = box.Code, Cell2 = box.Label, Cell3 = MoneyDisplay(box.Amount), Cell4 = box.DetailSource, Cell5 = box.Status, Cell6 = string.Empty, Cell7 = string.Empty, Cell8 = string.Empty, Cell9 = string.Empty,
                });
            }
        }

        AddKpis(("Output tax", report.Summary.OutputTax), ("Input tax", report.Summary.InputTax), ("Net tax payable", report.Summary.NetTaxPayable));
    }

    /// <summary>
    /// One line for each journal line carrying tax. Sales lines (income accounts) are turned
    /// round so a sale shows positive; on the cash basis a document's lines count in the share
    /// of it that has been paid.
    /// </summary>
    private static IReadOnlyList<TaxDetailLine> TaxDetailLines(GardeVoImportResult result, IReadOnlyList<LedgerActivityLine> lines, TaxBasis basis)
    {
        // The key joins source id, journal number and line index, the same parts used to look it
        // up below. ToDictionary throws if two journals share a source id and number.
        var taxByLine = result.Journals
            .SelectMany(journal => journal.Lines.Select((line, index) => (Key: $"{journal.SourceId}|{journal.JournalNumber}|{index}", Tax: line.TaxAmount ?? 0m, Name: line.TaxName ?? line.TaxType)))
            .ToDictionary(item => item.Key, item => (item.Tax, item.Name));
        var details = new List<TaxDetailLine>();
        // Lines on the tax account carry tax, not a net amount, so they are left out here. Manual
        // ones reach the report through TaxAdjustments instead.
        foreach (var line in lines.Where(line => line.AccountCode != TaxAccountCode))
        {
            // Imported lines take their tax from the journal line. Posted lines bring the tax
            // PostedLineTax found for them, with no tax name.
            var (tax, name) = line.SourceLayer == ImportedLedgerLayer ? taxByLine.GetValueOrDefault($"{line.SourceId}|{line.JournalNumber}|{line.LineIndex}") : (line.Tax, null);
            if (tax == 0m)
            {
                continue;
            }

            var factor = basis == TaxBasis.Cash ? CashBasisFactor(line, result) : 1m;
            var isSales = IncomeAccountTypes.Contains(line.AccountType);
            var sign = isSales ? -1m : 1m;
            var net = RoundReportMoney(sign * line.Amount * factor);
            var taxAmount = RoundReportMoney(sign * tax * factor);
            details.Add(new TaxDetailLine(
                $"{line.JournalNumber}-{line.LineIndex}", line.Date, SafeText(line.SourceType, "Journal"), SafeText(line.SourceReference, "-"), string.Empty,
                $"{line.AccountCode} {line.AccountName}", SafeText(name, isSales ? "GST on Income" : "GST on Expenses"), SafeText(name, isSales ? "OUTPUT" : "INPUT"),
                net, taxAmount, net + taxAmount, "Posted", "AUD", "AUD", line.SourceLayer, isSales,
                line.SourceType?.EndsWith("CREDIT", StringComparison.OrdinalIgnoreCase) == true,
                net == 0m ? "Tax without a net amount" : string.Empty));
        }

        return details;
    }

    /// <summary>
    /// Manual journals straight to the tax account adjust the tax owed.
    /// </summary>
    private static IReadOnlyList<TaxAdjustmentLine> TaxAdjustments(IReadOnlyList<LedgerActivityLine> lines) =>
        lines.Where(line => line.AccountCode == TaxAccountCode && SourceSectionFor(line.SourceType) == "Ledger")
            .Select(line => new TaxAdjustmentLine(line.Date, "Manual journal", SafeText(line.SourceReference, "-"), line.Description, 0m, line.Amount, "Journal to the tax account", "Posted"))
            .ToArray();

    private void BuildSalesByCustomer(GardeVoImportResult result, DateTime start, DateTime end)
    {
        SimpleReportColumns = ["Customer", "Invoices", "Gross sales", "Credits", "Net sales", "Received", "Outstanding", "% of total", "Last invoice"];
        // Contacts without an id are left out. Where several share an id, the first one's name is
        // used.
        var contacts = result.Contacts.Where(contact => contact.XeroId.HasValue).GroupBy(contact => contact.XeroId!.Value).ToDictionary(group => group.Key, group => SafeText(group.First().Name, "Unknown contact"));
        // Credit notes are grouped by contact name because the customer rows are grouped by name,
        // and the two are joined on that name.
        var credits = SalesByCustomerIncludeCreditNotes
            ? result.CreditNotes.Where(note => note.Type == "ACCRECCREDIT" && note.Date >= start && note.Date <= end)
                .GroupBy(note => note.ContactId is { } id ? contacts.GetValueOrDefault(id, "(No contact)") : "(No contact)")
                .ToDictionary(group => group.Key, group => group.Sum(note => note.Total ?? 0m))
            : [];
        var rows = DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments(result).Values
            .Select(ToSalesByCustomerInvoice)
            .Select(invoice => (invoice.ContactReference, invoice.InvoiceDate, invoice.Total, invoice.Paid, invoice.Due))
            .Concat(PostedDocuments(true, DateTime.MaxValue).Where(posted => posted.Draft.Status != "Voided").Select(posted => (ContactReference: contacts.GetValueOrDefault(posted.Draft.ContactId!.Value, "(No contact)"),
                InvoiceDate: posted.Date, Total: posted.Draft.GrossTotal, posted.Paid, Due: posted.Draft.GrossTotal - posted.Paid - posted.Credited)))
            .Where(invoice => invoice.InvoiceDate >= start && invoice.InvoiceDate <= end)
            .GroupBy(invoice => invoice.ContactReference)
            .Select(group => new SalesByCustomerRankingRowViewModel(
                group.Key, group.Key, string.Empty, string.Empty, group.Count(),
                group.Sum(invoice => invoice.Total), credits.GetValueOrDefault(group.Key), group.Sum(invoice => invoice.Total) - credits.GetValueOrDefault(group.Key),
                group.Sum(invoice => invoice.Paid), group.Sum(invoice => invoice.Due), 0m, group.Max(invoice => invoice.InvoiceDate), SalesByCustomerCurrencyCode))
            .ToList();
        if (SalesByCustomerIncludeZeroSalesCustomers)
        {
            // Customers with no sales are matched to existing rows by name, so a customer already
            // listed is not added twice.
            rows.AddRange(result.Contacts.Where(contact => contact.IsCustomer == true && rows.All(row => row.CustomerName != contact.Name))
                .Select(contact => new SalesByCustomerRankingRowViewModel(SafeText(contact.Name, "Unknown contact"), SafeText(contact.Name, "Unknown contact"), string.Empty, string.Empty, 0, 0m, 0m, 0m, 0m, 0m, 0m, null, SalesByCustomerCurrencyCode)));
        }

        var total = rows.Sum(row => row.NetSalesAmount);
        foreach (var row in rows.Select(row => WithPercentOfTotal(row, total)).OrderByDescending(row => row.NetSalesAmount))
        {
            SimpleReportRows.Add(new ReportHarnessTableRowViewModel(row.CustomerReference, row.CustomerName, row.CustomerReference, 0m, row.GrossSalesAmount, row.CreditsAmount, row.NetSalesAmount, row.InvoiceCount, row.PercentOfTotal, row.LastInvoiceDateValue, "Contact", "Invoices")
            {
                PaidAmount = row.PaymentsReceivedAmount,
                OutstandingAmount = row.OutstandingAmount,
                Cell2 = row.InvoiceCountDisplay, Cell3 = row.GrossSales, Cell4 = row.Credits, Cell5 = row.NetSales, Cell6 = row.PaymentsReceived, Cell7 = row.Outstanding, Cell8 = row.PercentOfTotalDisplay, Cell9 = row.LastInvoiceDate,
                PrimaryActionLabel = "Customer",
                SecondaryActionLabel = "Invoices",
            });
        }

        AddKpis(("Net sales", total), ("Received", rows.Sum(row => row.PaymentsReceivedAmount)), ("Outstanding", rows.Sum(row => row.OutstandingAmount)));
    }

    /// <summary>
    /// The share of a sales or purchase document paid so far; other journals count in full.
    /// </summary>
    private static decimal CashBasisFactor(LedgerActivityLine line, GardeVoImportResult result)
    {
        // Only sales and purchase documents with a source id that parses as a Guid are scaled.
        // Everything else counts in full.
        if (!DocumentSourceTypes.Contains(line.SourceType?.ToUpperInvariant()) || !Guid.TryParse(line.SourceId, out var sourceId))
        {
            return 1m;
        }

        if (result.Invoices.FirstOrDefault(invoice => invoice.XeroId == sourceId) is { Total: > 0m } invoice)
        {
            // The paid share counts amounts paid and credited, and is capped at 1 when they exceed
            // the total. An invoice whose total is null, zero or negative is skipped here, and the
            // lookup moves on to credit notes.
            return Math.Min(1m, ((invoice.AmountPaid ?? 0m) + (invoice.AmountCredited ?? 0m)) / invoice.Total.Value);
        }

        return result.CreditNotes.FirstOrDefault(note => note.XeroId == sourceId) is { Total: > 0m } note
            ? Math.Max(0m, 1m - (note.RemainingCredit ?? 0m) / note.Total.Value)
            : 1m;
    }

    private decimal AddAccountSection(IEnumerable<(string Code, string Name, string? Type, decimal Balance)> accounts, decimal sign, string? totalTitle)
    {
        var total = 0m;
        foreach (var account in accounts)
        {
            SimpleReportRows.Add(AccountRow(account.Code, account.Name, RoundReportMoney(sign * account.Balance)));
            // Each row is rounded for display, but the total adds up the signed balances and is
            // rounded once.
            total += sign * account.Balance;
        }

        if (totalTitle is not null)
        {
            SimpleReportRows.Add(TotalRow(totalTitle, RoundReportMoney(total)));
        }

        return RoundReportMoney(total);
    }

    private List<(string Code, string Name, string? Type, decimal Balance)> AccountBalances(IEnumerable<LedgerActivityLine> lines) =>
        lines.GroupBy(line => line.AccountCode ?? string.Empty)
            .Select(group => (group.Key, SafeText(group.First().AccountName, group.Key), group.First().AccountType, RoundReportMoney(group.Sum(line => line.Amount))))
            .Where(account => account.Item4 != 0m || SimpleReportShowZeroBalances)
            .OrderBy(account => account.Key, StringComparer.Ordinal)
            .ToList();

    private void AddKpis(params (string Label, decimal Amount)[] figures)
    {
        foreach (var (label, amount) in figures)
        {
            SimpleReportKpis.Add(new ReportHarnessKpiCardViewModel(label, MoneyDisplay(RoundReportMoney(amount)), SimpleReportSubtitle));
        }
    }

    private static ReportHarnessTableRowViewModel AccountRow(string code, string name, decimal amount, decimal debit = 0m, decimal credit = 0m) =>
        new(code, name, code, 0m, debit, credit, amount, 1, 0m, null, "GeneralLedger", "AccountTransactions")
        {
            PrimaryActionLabel = "General ledger",
            SecondaryActionLabel = "Transactions",
        };

    private static ReportHarnessTableRowViewModel TotalRow(string title, decimal amount) =>
        new(title, title, string.Empty, 0m, 0m, 0m, RoundReportMoney(amount), 0, 0m, null, string.Empty, string.Empty);

    private static bool IsProfitAndLossLine(LedgerActivityLine line) => ProfitAndLossAccountTypes.Contains(line.AccountType);

    private static bool MatchesAccountFilter(LedgerActivityLine line, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || filter.StartsWith("All ", StringComparison.Ordinal)
        || string.Equals(line.AccountCode, filter.Trim(), StringComparison.OrdinalIgnoreCase)
        || line.AccountName?.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The imported backup's journals and the entries posted in this company file, as activity
    /// lines. A posted line takes the account name and type the imported chart gives its code,
    /// and the date of the document or journal it posts (its posting day where that has none).
    /// </summary>
    private IReadOnlyList<LedgerActivityLine> ReportLedgerLines(GardeVoImportResult result)
    {
        var drafts = _accountingClient.ListDraftsAsync().GetAwaiter().GetResult().ToDictionary(draft => draft.DraftId);
        // Where several chart accounts share a code, the first one's type and name are used.
        var types = result.Accounts.Where(account => account.Code is not null).GroupBy(account => account.Code!).ToDictionary(group => group.Key, group => group.First().Type);
        var names = result.Accounts.Where(account => account.Code is not null).GroupBy(account => account.Code!).ToDictionary(group => group.Key, group => group.First().Name);
        // Lines without a journal date take DateTime.MinValue. They fall before any period start,
        // so they count in balances and opening balances but never inside a period.
        var imported = result.Journals.SelectMany(journal => journal.Lines.Select((line, index) => new LedgerActivityLine(
            line.AccountCode, line.AccountName, line.AccountType ?? types.GetValueOrDefault(line.AccountCode ?? string.Empty), line.NetAmount ?? 0m,
            (journal.JournalDate ?? DateTime.MinValue).Date, journal.JournalNumber, journal.SourceType, journal.Reference, journal.SourceId?.ToString(),
            SafeText(line.Description, SafeText(journal.Reference, "Journal line")), index, ImportedLedgerLayer)));
        var posted = _accountingClient.BuildGeneralLedgerAsync().GetAwaiter().GetResult().Rows.Select((row, index) =>
        {
            // The draft is used only when its document type matches the row's source type.
            // Otherwise the line keeps its posting date and carries no tax.
            var draft = row.SourceDraftId is { } id && drafts.GetValueOrDefault(id) is { } source && source.DocumentType == row.SourceType ? source : null;
            return new LedgerActivityLine(
                row.AccountCode, names.GetValueOrDefault(row.AccountCode) ?? row.AccountName, types.GetValueOrDefault(row.AccountCode), row.Amount, draft?.TransactionDate?.ToDateTime(TimeOnly.MinValue) ?? row.PostedAtUtc.Date, row.JournalNumber,
                row.SourceType, row.Reference, row.LedgerEntryId.ToString(), row.Description, index, LocalLedgerLayer, PostedLineTax(draft, row));
        });
        return imported.Concat(posted).ToArray();
    }

    /// <summary>
    /// The tax of the invoice or bill line a posted line comes from (same account, description
    /// and net amount), signed as the line is; none for other lines.
    /// </summary>
    private static decimal PostedLineTax(Jalsavo.Application.Accounting.DraftAccountingDocumentRecord? draft, Jalsavo.Application.Accounting.GeneralLedgerReportRow row) =>
        draft?.DocumentType is FinancialDocumentKinds.SalesInvoice or FinancialDocumentKinds.PurchaseBill
        && draft.Lines.FirstOrDefault(line => line.AccountCode == row.AccountCode && line.Description == row.Description && Math.Abs(line.NetAmount) == Math.Abs(row.Amount)) is { } source
            ? (draft.DocumentType == FinancialDocumentKinds.SalesInvoice ? -source.TaxAmount : source.TaxAmount)
            : 0m;

    /// <summary>
    /// The Reports overview's profit and loss, account transactions, general ledger and ageing rows
    /// count the journals, journal lines, invoices and bills posted in the company file beside the
    /// imported ones, as those reports include them.
    /// </summary>
    private async Task CountPostedInReportRowsAsync()
    {
        var result = RecordsImport() ?? EmptyImportResult(CompanyFileName);
        var journals = (await _accountingClient.ListLedgerEntriesAsync()).Count;
        var ledger = ReportLedgerLines(result);
        foreach (var row in GetSectionRows("Reports").ToArray())
        {
            var amount = row.Reference switch
            {
                "RPT-PL" => $"{result.Journals.Count + journals:N0} journal(s)",
                "RPT-AT" => $"{ledger.Count:N0} journal lines",
                "RPT-GL" => $"{ledger.Count(line => row.Name.StartsWith($"General ledger - {line.AccountCode} ", StringComparison.Ordinal)):N0} rows",
                "RPT-AR" => $"{result.Invoices.Count(invoice => invoice.Type == "ACCREC") + PostedDocuments(true, DateTime.MaxValue).Count:N0} invoices",
                "RPT-AP" => $"{result.Invoices.Count(invoice => invoice.Type == "ACCPAY") + PostedDocuments(false, DateTime.MaxValue).Count:N0} bills",
                _ => row.Amount
            };
            // A row is rewritten only when its count text has changed.
            if (amount != row.Amount)
            {
                InsertOrReplaceWorkItem("Reports", row with { Amount = amount });
            }
        }
    }

    private GardeVoImportResult ReportImportResult()
    {
        // The import is loaded once for each company file database, and loaded again when a
        // different file is open.
        if (!ReferenceEquals(_reportImportDatabase, _companyFileDatabase) || _reportImportResult is null)
        {
            _reportImportResult = LoadCompanyImport(_companyFileDatabase!) ?? EmptyImportResult(CompanyFileName);
            _reportImportDatabase = _companyFileDatabase;
        }

        return _reportImportResult;
    }
}
