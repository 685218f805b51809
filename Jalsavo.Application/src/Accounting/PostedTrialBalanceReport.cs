/*
 * Holds a trial balance as rows plus totals and maps it to the API response.
 */
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Contracts.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record PostedTrialBalanceReport(
    IReadOnlyList<PostedTrialBalanceRow> Rows,
    decimal TotalDebits,
    decimal TotalCredits,
    decimal Variance)
{
    /// <summary>
    /// True only for an exact zero, so a Variance of 0.01 reports unbalanced. The two totals are
    /// not compared here.
    /// </summary>
    public bool IsBalanced => Variance == 0;

    public PostedTrialBalanceReportResponse ToResponse()
    {
        return new PostedTrialBalanceReportResponse
        {
            Rows = Rows.Select(row => row.ToResponse()).ToArray(),
            TotalDebits = TotalDebits,
            TotalCredits = TotalCredits,
            Variance = Variance,
            IsBalanced = IsBalanced
        };
    }
}
