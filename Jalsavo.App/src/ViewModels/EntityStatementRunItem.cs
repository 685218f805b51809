/*
 * Wraps one entity's statement-run outcome and turns its status and optional statement into
 * display text and tone labels. Balance and count displays fall back to zero values when no
 * statement exists.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record EntityStatementRunItem(
    EntityStatementEntityOption Entity,
    EntityStatementRunItemStatus Status,
    string StatusReason,
    EntityStatementReportModel? Statement)
{
    public string EntityDisplay => Entity.DisplayName;
    /// <summary>
    /// Always formats as Australian currency whatever the current culture; a missing statement
    /// yields the literal "$0.00".
    /// </summary>
    public string BalanceDisplay => Statement?.Summary.OpenBalance.ToString("C", CultureInfo.GetCultureInfo("en-AU")) ?? "$0.00";
    /// <summary>
    /// Pluralises by count: 1 gives "1 document", 3 gives "3 documents".
    /// </summary>
    public string DocumentCountDisplay => Statement is null ? "0 documents" : $"{Statement.Documents.Count:N0} document{(Statement.Documents.Count == 1 ? string.Empty : "s")}";
    public decimal OpenBalance => Statement?.Summary.OpenBalance ?? 0m;
    public decimal OverdueBalance => Statement?.Summary.OverdueBalance ?? 0m;

    public string StatusDisplay => Status switch
    {
        EntityStatementRunItemStatus.Ready => "Ready",
        EntityStatementRunItemStatus.NoBalance => "No balance",
        EntityStatementRunItemStatus.MissingEmail => "Missing email",
        EntityStatementRunItemStatus.NoActivity => "No activity",
        _ => "Error"
    };

    /// <summary>
    /// NoBalance and NoActivity share "neutral"; unlisted values also get "neutral", while
    /// StatusDisplay shows them as "Error".
    /// </summary>
    public string StatusTone => Status switch
    {
        EntityStatementRunItemStatus.Ready => "success",
        EntityStatementRunItemStatus.MissingEmail => "warning",
        EntityStatementRunItemStatus.NoBalance => "neutral",
        EntityStatementRunItemStatus.NoActivity => "neutral",
        EntityStatementRunItemStatus.Error => "danger",
        _ => "neutral"
    };
}
