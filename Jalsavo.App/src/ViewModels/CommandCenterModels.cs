/*
 * Defines the view models behind the command center's work-item rows and action bars.
 * WorkItemRowViewModel holds string fields set at construction, and every derived value (reference
 * shown, search text, overlay flags, colour strings, selector status) is recomputed from them on
 * each read. WorkspaceActionItemViewModel pairs an InteractionActionPresentation with an ICommand.
 * WorkspaceActionBarViewModel sorts those items into primary, secondary and overflow lists and
 * rejects more than one primary. RecordProvenanceStripViewModel copies four values from a
 * RecordProvenancePresentation.
 */
using System.Windows.Input;
using Jalsavo.Application.Interaction;
using Avalonia.Media;

namespace Jalsavo.App.ViewModels;

public sealed record WorkItemRowViewModel
{
    /// <summary>
    /// Each parameter shares its property's name, so the body needs this. to assign it. Callers can
    /// pass only the first six arguments and take the defaults for the rest.
    /// </summary>
    public WorkItemRowViewModel(
        string Reference,
        string Name,
        string Type,
        string Amount,
        string Status,
        string Tone,
        string SourceStatus = "Source",
        string LocalOperationalStatus = "None",
        string SentState = "Unknown",
        string PaymentState = "Unknown",
        string AmountPaid = "-",
        string AmountDue = "-",
        string DueState = "-",
        string RemoteSyncStatus = "NotMapped",
        string CapabilityState = "Projection",
        int LocalOverlayCount = 0,
        string DisplayReference = "",
        string ReportHarness = "",
        string ActivityDate = "")
    {
        this.Reference = Reference;
        this.Name = Name;
        this.Type = Type;
        this.Amount = Amount;
        this.Status = Status;
        this.Tone = Tone;
        this.SourceStatus = SourceStatus;
        this.LocalOperationalStatus = LocalOperationalStatus;
        this.SentState = SentState;
        this.PaymentState = PaymentState;
        this.AmountPaid = AmountPaid;
        this.AmountDue = AmountDue;
        this.DueState = DueState;
        this.RemoteSyncStatus = RemoteSyncStatus;
        this.CapabilityState = CapabilityState;
        this.LocalOverlayCount = LocalOverlayCount;
        this.DisplayReference = DisplayReference;
        this.ReportHarness = ReportHarness;
        this.ActivityDate = ActivityDate;
    }

    public string Reference { get; init; }

    public string Name { get; init; }

    public string Type { get; init; }

    public string Amount { get; init; }

    public string Status { get; init; }

    public string Tone { get; init; }

    public string SourceStatus { get; init; }

    public string LocalOperationalStatus { get; init; }

    public string SentState { get; init; }

    public string PaymentState { get; init; }

    public string AmountPaid { get; init; }

    public string AmountDue { get; init; }

    public string DueState { get; init; }

    public string RemoteSyncStatus { get; init; }

    public string CapabilityState { get; init; }

    public int LocalOverlayCount { get; init; }

    public string DisplayReference { get; init; }

    public string ReportHarness { get; init; }

    public string ActivityDate { get; init; }

    /// <summary>
    /// An empty or whitespace DisplayReference, including the default "", falls back to Reference.
    /// </summary>
    public string RowReferenceDisplay =>
        string.IsNullOrWhiteSpace(DisplayReference)
            ? Reference
            : DisplayReference;

    /// <summary>
    /// Blank tokens are dropped and the rest joined with single spaces. The normalized money tokens
    /// let a query match other spellings of an amount: "$1,234.50" also adds "1234.5", "1234.50"
    /// and "1,234.50".
    /// </summary>
    public string SearchText =>
        string.Join(' ', SearchTokens().Where(token => !string.IsNullOrWhiteSpace(token)));

    public bool HasReportHarness =>
        !string.IsNullOrWhiteSpace(ReportHarness);

    /// <summary>
    /// Uses the catalog's display name when ReportHarness is a known key, otherwise shows the raw
    /// value.
    /// </summary>
    public string ReportHarnessDisplay =>
        ReportHarnessCatalog.Find(ReportHarness)?.DisplayName ?? ReportHarness;

    /// <summary>
    /// Either test alone is enough, and both ignore case. For example, a Status of "PaidOverlay"
    /// marks the row as an overlay whatever its Type.
    /// </summary>
    public bool IsLocalOverlay =>
        Type.Contains("Local overlay", StringComparison.OrdinalIgnoreCase)
        || Status.EndsWith("Overlay", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Type match is exact and case-sensitive, while the Draft and Submitted checks ignore
    /// case.
    /// </summary>
    public bool CanSeedLocalOverlay =>
        Type is "ACCREC" or "ACCPAY" &&
        (Status.Equals("Draft", StringComparison.OrdinalIgnoreCase) ||
         Status.Equals("Submitted", StringComparison.OrdinalIgnoreCase));

    public string EvidenceTag =>
        IsLocalOverlay
            ? "LOCAL"
            : "SOURCE";

    /// <summary>
    /// Only source rows show the indicator. An overlay row never does, even when its count is above
    /// zero.
    /// </summary>
    public bool HasLocalOverlayIndicator =>
        !IsLocalOverlay && LocalOverlayCount > 0;

    /// <summary>
    /// N0 adds group separators, so 1200 gives "1,200 local overlays". A count of 0 also takes the
    /// plural form.
    /// </summary>
    public string LocalOverlayIndicatorText =>
        LocalOverlayCount == 1
            ? "1 local overlay"
            : $"{LocalOverlayCount:N0} local overlays";

    public string ClassificationDisplay
    {
        get
        {
            // On a source row that has overlays, " overlay" is cut from the end of
            // LocalOperationalStatus, so "Paid overlay" gives "Paid". Every other row shows
            // SourceStatus.
            if (HasLocalOverlayIndicator &&
                LocalOperationalStatus.EndsWith(" overlay", StringComparison.OrdinalIgnoreCase))
            {
                return LocalOperationalStatus[..^" overlay".Length];
            }

            return SourceStatus;
        }
    }

    /// <summary>
    /// Precedence: an overlay row first, then a source row with overlays, then a plain row.
    /// </summary>
    public string RowBackground =>
        IsLocalOverlay
            ? "#EAF2FF"
            : HasLocalOverlayIndicator
                ? "#FFF6E7"
                : "#FFFFFF";

    /// <summary>
    /// Overlay rows are coloured by an exact, case-sensitive match on RemoteSyncStatus. Source rows
    /// go by overlay indicator first, then by whether they can seed an overlay.
    /// </summary>
    public string LeftRuleBrush =>
        IsLocalOverlay
            ? RemoteSyncStatus switch
            {
                "Synced" => "#22C55E",
                "Awaiting confirmation" => "#0284C7",
                "Publishing" => "#7C3AED",
                "Failed / conflict" => "#DC2626",
                _ => "#5B8DEF"
            }
            : HasLocalOverlayIndicator
                ? "#5B8DEF"
                : CanSeedLocalOverlay
                    ? "#DFA84A"
                    : "#EEF2F7";

    /// <summary>
    /// Only the four exact labels get their own colour. Anything else, including the default
    /// "NotMapped", gets the fallback. SelectorStatusBackground reuses this value.
    /// </summary>
    public string RemoteSyncBackground =>
        RemoteSyncStatus switch
        {
            "Synced" => "#DCFCE7",
            "Awaiting confirmation" => "#E0F2FE",
            "Publishing" => "#EDE9FE",
            "Failed / conflict" => "#FEE2E2",
            _ => "#EEF2F7"
        };

    public string RemoteSyncForeground =>
        RemoteSyncStatus switch
        {
            "Synced" => "#166534",
            "Awaiting confirmation" => "#075985",
            "Publishing" => "#6D28D9",
            "Failed / conflict" => "#991B1B",
            _ => "#475569"
        };

    /// <summary>
    /// Both spellings of the unmapped state are excluded, ignoring case, so an unmapped overlay
    /// shows its lifecycle status.
    /// </summary>
    public bool SelectorShowsSyncState =>
        IsLocalOverlay &&
        !string.Equals(RemoteSyncStatus, "NotMapped", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(RemoteSyncStatus, "Not mapped", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With sync shown, the two long labels are shortened. Otherwise a trailing "Overlay" is cut
    /// off, so "PaidOverlay" becomes "Paid" and a bare "Overlay" becomes "".
    /// </summary>
    public string SelectorStatus =>
        SelectorShowsSyncState
            ? RemoteSyncStatus switch
            {
                "Awaiting confirmation" => "Awaiting",
                "Failed / conflict" => "Failed",
                _ => RemoteSyncStatus
            }
            : Status.EndsWith("Overlay", StringComparison.OrdinalIgnoreCase)
                ? Status[..^"Overlay".Length]
                : Status;

    /// <summary>
    /// Unlike the overlay checks, this Status match is case-sensitive. That is why overlay
    /// spellings such as "PostedOverlay" are listed next to the plain ones.
    /// </summary>
    public string SelectorStatusBackground =>
        SelectorShowsSyncState
            ? RemoteSyncBackground
            : Status switch
            {
                "Draft" or "Submitted" => "#FEF3C7",
                "Authorised" or "Authorized" or "Posted" or "PostedOverlay" or "Sent" => "#DBEAFE",
                "Paid" or "PaidOverlay" => "#DCFCE7",
                "Voided" or "Void" => "#FEE2E2",
                _ => "#EEF2F7"
            };

    public string SelectorStatusForeground =>
        SelectorShowsSyncState
            ? RemoteSyncForeground
            : Status switch
            {
                "Draft" or "Submitted" => "#92400E",
                "Authorised" or "Authorized" or "Posted" or "PostedOverlay" or "Sent" => "#1D4ED8",
                "Paid" or "PaidOverlay" => "#166534",
                "Voided" or "Void" => "#991B1B",
                _ => "#475569"
            };

    /// <summary>
    /// Follows the same branch as SelectorStatus, so the help text always describes the status the
    /// selector shows.
    /// </summary>
    public string SelectorStatusHelpText =>
        SelectorShowsSyncState
            ? $"Provider sync: {RemoteSyncStatus}"
            : $"Document lifecycle: {SelectorStatus}";

    /// <summary>
    /// Raw fields come first, in a fixed order, then the money variants. Duplicates, such as
    /// RowReferenceDisplay repeating Reference, are kept.
    /// </summary>
    private IEnumerable<string> SearchTokens()
    {
        yield return Reference;
        yield return RowReferenceDisplay;
        yield return Name;
        yield return Type;
        yield return Amount;
        yield return Status;
        yield return SourceStatus;
        yield return LocalOperationalStatus;
        yield return SentState;
        yield return PaymentState;
        yield return AmountPaid;
        yield return AmountDue;
        yield return DueState;
        yield return RemoteSyncStatus;
        yield return CapabilityState;
        yield return ReportHarness;
        yield return ActivityDate;

        foreach (var token in NormalizedMoneySearchTokens(Amount))
        {
            yield return token;
        }

        foreach (var token in NormalizedMoneySearchTokens(AmountPaid))
        {
            yield return token;
        }

        foreach (var token in NormalizedMoneySearchTokens(AmountDue))
        {
            yield return token;
        }
    }

    /// <summary>
    /// Keeps only digits, '-' and '.', which drops currency symbols and commas. A placeholder like
    /// "-" fails to parse and yields nothing.
    /// </summary>
    private static IEnumerable<string> NormalizedMoneySearchTokens(string value)
    {
        var amountText = new string(value
            .Where(character => char.IsDigit(character) || character is '-' or '.')
            .ToArray());

        if (!decimal.TryParse(
            amountText,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var amount))
        {
            yield break;
        }

        // Three spellings of the same amount, e.g. 1234.5 gives "1234.5", "1234.50" and
        // "1,234.50".
        yield return amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        yield return amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        yield return amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Label, status message, enabled state and group are copied at construction. The significance
/// flags are read from the stored presentation on each access.
/// </summary>
public sealed class WorkspaceActionItemViewModel
{
    private readonly InteractionActionPresentation _presentation;

    public WorkspaceActionItemViewModel(
        InteractionActionPresentation presentation,
        ICommand command)
    {
        _presentation = presentation;
        ActionKey = _presentation.ActionKey;
        Label = _presentation.Label;
        StatusMessage = _presentation.StatusMessage;
        IsEnabled = _presentation.IsEnabled;
        Command = command;
        Group = _presentation.Group;
    }

    public string ActionKey { get; }

    public string Label { get; }

    public string StatusMessage { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// IsFinancial and IsDestructive test the same Significance value, so at most one of them is
    /// true.
    /// </summary>
    public bool IsFinancial =>
        _presentation.Significance == InteractionActionSignificance.Financial;

    public bool IsDestructive =>
        _presentation.Significance == InteractionActionSignificance.Destructive;

    public ICommand Command { get; }

    public InteractionActionGroup Group { get; }
}

/// <summary>
/// Splits the given actions into three lists, each keeping the input order.
/// </summary>
public sealed class WorkspaceActionBarViewModel
{
    public WorkspaceActionBarViewModel(
        IEnumerable<WorkspaceActionItemViewModel> actions)
    {
        // Materialising once means the source sequence is enumerated only once, although the four
        // filters below each walk it.
        var ordered = actions.ToArray();
        // Zero primary actions are allowed. Two or more throw an ArgumentException before any list
        // is built.
        if (ordered.Count(action => action.Group == InteractionActionGroup.Primary) > 1)
        {
            throw new ArgumentException("A workspace action bar can expose only one primary action.", nameof(actions));
        }

        PrimaryActions = ordered
            .Where(action => action.Group == InteractionActionGroup.Primary)
            .ToArray();
        // Secondary and Contextual items share the same list.
        SecondaryActions = ordered
            .Where(action => action.Group is InteractionActionGroup.Secondary or InteractionActionGroup.Contextual)
            .ToArray();
        // An item whose group matches none of the three filters appears in no list.
        OverflowActions = ordered
            .Where(action => action.Group is InteractionActionGroup.Destructive or InteractionActionGroup.Audit)
            .ToArray();
    }

    public IReadOnlyList<WorkspaceActionItemViewModel> PrimaryActions { get; }

    public IReadOnlyList<WorkspaceActionItemViewModel> SecondaryActions { get; }

    public IReadOnlyList<WorkspaceActionItemViewModel> OverflowActions { get; }
}

/// <summary>
/// Reads the four presentation values once, when the strip is built.
/// </summary>
public sealed class RecordProvenanceStripViewModel
{
    public RecordProvenanceStripViewModel(
        RecordProvenancePresentation presentation)
    {
        Label = presentation.Label;
        Detail = presentation.Detail;
        Tone = presentation.Tone;
        IsReadOnly = presentation.IsReadOnly;
    }

    public string Label { get; }

    public string Detail { get; }

    public string Tone { get; }

    public bool IsReadOnly { get; }
}
