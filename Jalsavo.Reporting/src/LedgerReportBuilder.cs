/*
 * Builds three reports from imported journal records: a per-journal balance check, a trial balance
 * grouped by account, and a general ledger for one account. Each public method works on its own
 * input, sharing only the rounding rule. Amounts are rounded to four decimal places, with
 * midpoints away from zero, before being compared or totalled. A positive net amount is reported
 * as a debit and a negative one as a credit.
 */
using Jalsavo.Import.GardeVo;

namespace Jalsavo.Reporting;

public sealed class LedgerReportBuilder
{
    private const int MoneyScale = 4;

    public JournalBalanceValidationReport ValidateJournals(IEnumerable<GardeVoJournalRecord> journals)
    {
        // Materialized once so the input is enumerated a single time, even though it is both
        // counted and projected.
        GardeVoJournalRecord[] journalList = journals.ToArray();

        // A journal's net amount is its variance, so one whose net rounds to zero counts as
        // balanced (0.00004 rounds to 0.0000). Results are ordered by largest absolute variance,
        // with ties broken by journal number.
        UnbalancedJournal[] unbalanced = journalList
            .Select(journal => new UnbalancedJournal(
                journal.JournalNumber,
                journal.JournalDate,
                journal.SourceId,
                journal.SourceType,
                RoundMoney(journal.NetAmount)))
            .Where(journal => journal.Variance != 0)
            .OrderByDescending(journal => Math.Abs(journal.Variance))
            .ThenBy(journal => journal.JournalNumber)
            .ToArray();

        // The maximum falls back to 0 when every journal balances, because Max on an empty
        // sequence throws.
        return new JournalBalanceValidationReport(
            TotalJournals: journalList.Length,
            BalancedJournals: journalList.Length - unbalanced.Length,
            UnbalancedJournals: unbalanced.Length,
            MaxAbsoluteVariance: unbalanced.Length == 0 ? 0m : unbalanced.Max(journal => Math.Abs(journal.Variance)),
            Unbalanced: unbalanced);
    }

    public TrialBalanceReport BuildTrialBalance(IEnumerable<GardeVoJournalRecord> journals)
    {
        // Lines are grouped on code, name and type together, with nulls replaced by defaults, so
        // one code carrying two different names yields two rows.
        TrialBalanceRow[] rows = FlattenLines(journals)
            .GroupBy(line => new
            {
                Code = line.AccountCode ?? string.Empty,
                Name = line.AccountName ?? "Unmapped account",
                Type = line.AccountType ?? string.Empty
            })
            .Select(group =>
            {
                // Null line amounts count as zero, and rounding is applied once to the group
                // total. A total of 150 becomes Debit 150, while -75 becomes Credit 75.
                decimal netAmount = RoundMoney(group.Sum(line => line.NetAmount ?? 0m));
                return new TrialBalanceRow(
                    AccountCode: group.Key.Code,
                    AccountName: group.Key.Name,
                    AccountType: group.Key.Type,
                    Debit: netAmount > 0m ? netAmount : 0m,
                    Credit: netAmount < 0m ? Math.Abs(netAmount) : 0m,
                    NetAmount: netAmount);
            })
            .OrderBy(row => row.AccountCode)
            .ThenBy(row => row.AccountName)
            .ToArray();

        // Each row fills only one side, so the variance equals the rounded sum of all account
        // nets.
        decimal debits = RoundMoney(rows.Sum(row => row.Debit));
        decimal credits = RoundMoney(rows.Sum(row => row.Credit));
        decimal variance = RoundMoney(debits - credits);

        return new TrialBalanceReport(rows, debits, credits, variance);
    }

    public GeneralLedgerReport BuildGeneralLedger(IEnumerable<GardeVoJournalRecord> journals, string accountCode)
    {
        // Throws when the code is null, empty or whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountCode);

        // Matching ignores case, and lines with a null code never match. Each line is rounded on
        // its own. The sort is stable, so lines within one journal keep their input order, and
        // null dates sort first.
        GeneralLedgerRow[] rows = journals
            .SelectMany(journal => journal.Lines
                .Where(line => string.Equals(line.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
                .Select(line =>
                {
                    decimal netAmount = RoundMoney(line.NetAmount ?? 0m);
                    return new GeneralLedgerRow(
                        JournalNumber: journal.JournalNumber,
                        JournalDate: journal.JournalDate,
                        SourceId: journal.SourceId,
                        SourceType: journal.SourceType,
                        AccountCode: line.AccountCode ?? accountCode,
                        AccountName: line.AccountName ?? "Unmapped account",
                        Description: line.Description,
                        Debit: netAmount > 0m ? netAmount : 0m,
                        Credit: netAmount < 0m ? Math.Abs(netAmount) : 0m,
                        NetAmount: netAmount);
                }))
            .OrderBy(row => row.JournalDate)
            .ThenBy(row => row.JournalNumber)
            .ToArray();

        decimal debits = RoundMoney(rows.Sum(row => row.Debit));
        decimal credits = RoundMoney(rows.Sum(row => row.Credit));

        // The name comes from the earliest row. It falls back to the default when there are no
        // rows or that row has no name.
        return new GeneralLedgerReport(
            AccountCode: accountCode,
            AccountName: rows.FirstOrDefault()?.AccountName ?? "Unmapped account",
            Rows: rows,
            TotalDebits: debits,
            TotalCredits: credits,
            NetAmount: RoundMoney(debits - credits));
    }

    private static IEnumerable<GardeVoJournalLineRecord> FlattenLines(IEnumerable<GardeVoJournalRecord> journals) =>
        journals.SelectMany(journal => journal.Lines);

    /// <summary>
    /// For example, 1.23455 becomes 1.2346 and -1.23455 becomes -1.2346.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, MoneyScale, MidpointRounding.AwayFromZero);
}

public sealed record JournalBalanceValidationReport(
    int TotalJournals,
    int BalancedJournals,
    int UnbalancedJournals,
    decimal MaxAbsoluteVariance,
    IReadOnlyList<UnbalancedJournal> Unbalanced);

public sealed record UnbalancedJournal(
    int? JournalNumber,
    DateTime? JournalDate,
    Guid? SourceId,
    string? SourceType,
    decimal Variance);

public sealed record TrialBalanceReport(
    IReadOnlyList<TrialBalanceRow> Rows,
    decimal TotalDebits,
    decimal TotalCredits,
    decimal Variance)
{
    /// <summary>
    /// The comparison is exact and relies on the variance already being rounded.
    /// </summary>
    public bool IsBalanced => Variance == 0;
}
