/*
 * Posted trial balance as returned to clients: one row per account with debit, credit and net
 * amount, plus overall totals, their variance and a balanced flag. Nothing here computes or checks
 * these values.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record PostedTrialBalanceReportResponse
{
    public required IReadOnlyList<PostedTrialBalanceRowResponse> Rows { get; init; }

    public required decimal TotalDebits { get; init; }

    public required decimal TotalCredits { get; init; }

    public required decimal Variance { get; init; }

    public required bool IsBalanced { get; init; }
}

public sealed record PostedTrialBalanceRowResponse
{
    public required string AccountCode { get; init; }

    public required string AccountName { get; init; }

    public required decimal Debit { get; init; }

    public required decimal Credit { get; init; }

    public required decimal NetAmount { get; init; }
}
