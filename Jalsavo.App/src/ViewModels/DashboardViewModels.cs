/*
 * Immutable display records for a dashboard: list entries, task-queue groups, queue summaries and
 * queue items. Each maps a free-form Tone string to hex colour strings through a switch, so tones
 * must match exactly and anything unrecognised falls back to neutral grey. A group holds its items
 * and derives its count, title label and empty-state text from them. Groups and summaries also
 * match Title against four fixed queue names to pick empty text or an icon.
 */
namespace Jalsavo.App.ViewModels;

public sealed record DashboardListItemViewModel(
    string IconPath,
    string Title,
    string Value,
    string Detail,
    string Tone,
    string TargetSectionKey)
{
    /// <summary>
    /// Navigation is offered only when the key has non-whitespace text, so a null, empty or blank
    /// key makes the entry display-only.
    /// </summary>
    public bool HasNavigationTarget => !string.IsNullOrWhiteSpace(TargetSectionKey);

    /// <summary>
    /// There is no "info" case here, so an info-toned list item gets the grey fallback, unlike the
    /// queue records below.
    /// </summary>
    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        _ => "#667085"
    };

    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        _ => "#F6F8F7"
    };
}

public sealed record DashboardTaskQueueGroupViewModel(
    string Title,
    string Description,
    string Tone,
    IReadOnlyList<DashboardTaskQueueItemViewModel> Items)
{
    public int Count => Items.Count;
    public bool HasItems => Items.Count > 0;
    public bool IsEmpty => !HasItems;
    /// <summary>
    /// N0 adds group separators and no decimals, so 1234 items shows as "Important (1,234)" under
    /// an English culture.
    /// </summary>
    public string TitleWithCount => $"{Title} ({Count:N0})";
    public string QueueLabel => Title;
    /// <summary>
    /// Titles are matched exactly and case-sensitively; any other title gets the generic text.
    /// </summary>
    public string EmptyText => Title switch
    {
        "Important" => "No important deadlines or money movement need attention in the current projection.",
        "Needs Attention" => "No exceptions, missing evidence, or review items are currently queued.",
        "Information" => "No informational activity has been captured in the current projection.",
        "Completed" => "No completed workflow items are available in the current projection.",
        _ => "No queue items."
    };

    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };
}
public sealed record DashboardTaskQueueSummaryViewModel(string Title, int Count, string Description, string Tone)
{
    public string Icon => Title switch
    {
        "Important" => "!",
        "Needs Attention" => "?",
        "Information" => "i",
        "Completed" => "OK",
        _ => "-"
    };

    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };

    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        "info" => "#EFF6FF",
        _ => "#F6F8F7"
    };
}
public sealed record DashboardTaskQueueItemViewModel(
    string Type,
    string Title,
    string Description,
    string Amount,
    string DueLabel,
    string ActionLabel,
    string Tone,
    string IconPath,
    string TargetSectionKey,
    Guid? DraftId = null)
{
    /// <summary>
    /// A whitespace-only amount counts as absent.
    /// </summary>
    public bool HasAmount => !string.IsNullOrWhiteSpace(Amount);
    /// <summary>
    /// DraftId defaults to null, so items built without one report no draft target.
    /// </summary>
    public bool HasDraftTarget => DraftId.HasValue;

    public string ToneBrush => Tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#667085"
    };

    public string Background => Tone switch
    {
        "success" => "#ECF8F1",
        "warning" => "#FFF6E7",
        "danger" => "#FEE2E2",
        "info" => "#EFF6FF",
        _ => "#F6F8F7"
    };
}
