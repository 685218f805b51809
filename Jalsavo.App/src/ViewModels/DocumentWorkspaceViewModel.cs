/*
 * View model of the open-document workspace, drawn almost entirely from the shell. The selected
 * row, section, primary action and correction commands all come from MainWindowViewModel, and the
 * four collections and SyncBadge are filled from outside. Its own state is the selected tab mode,
 * which starts at Details and drives the tab list and the per-tab visibility flags. A change of
 * the shell's CurrentSection raises change for every property, and NotifyChanged does the same on
 * demand.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Interaction;
using Jalsavo.Application.Timeline;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The open sales or purchase document: header, provenance strip, sync badge, tabs and the
/// corrections bar. The shell fills the collections when the selected document changes.
/// </summary>
public sealed partial class DocumentWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;

    public DocumentWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        _selectedMode = "Details";
        // Only CurrentSection is watched here. A change of the shell's selected document row alone
        // does not refresh these bindings until NotifyChanged is called.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.CurrentSection))
            {
                NotifyChanged();
            }
        };
    }

    public MainWindowViewModel Shell => _shell;

    public bool IsVisible => _shell.IsDocumentWorkspaceVisible;

    public ObservableCollection<DetailMetricViewModel> DetailRows { get; } = [];

    public ObservableCollection<InvoiceSourceLineViewModel> Lines { get; } = [];

    public ObservableCollection<DocumentTimelineEvent> TimelineRows { get; } = [];

    public ObservableCollection<WriteOffDocumentRowViewModel> WriteOffRows { get; } = [];

    public InvoiceSyncStatusPresentation? SyncBadge { get; set; }

    public WorkItemRowViewModel? Row => _shell.SelectedDocumentRow;

    public bool HasDocument => Row is not null;

    /// <summary>
    /// Without a selected row the title falls back to the section heading, then to an empty string.
    /// </summary>
    public string Title => Row?.RowReferenceDisplay ?? _shell.CurrentSection?.Heading ?? string.Empty;

    public string Subtitle => Row is null ? "Select a document from the list." : $"{Row.Name} · {Row.Amount} · {Row.Status}";

    public RecordProvenanceStripViewModel? Provenance => Row is null ? null : DocumentWorkspacePresentation.ProvenanceFor(Row);

    public bool HasStatus => SyncBadge is not null;

    public string StatusText => SyncBadge?.Label ?? string.Empty;

    /// <summary>
    /// The colours come from a copy of the row whose RemoteSyncStatus is the badge label, which
    /// reuses the row's own colour rules. The `with` expression leaves the shell's row unchanged;
    /// with no row, fixed default colours apply.
    /// </summary>
    public string StatusBackground => Row is null ? "#EEF2F7" : (Row with { RemoteSyncStatus = StatusText }).RemoteSyncBackground;

    public string StatusForeground => Row is null ? "#475569" : (Row with { RemoteSyncStatus = StatusText }).RemoteSyncForeground;

    public bool IsLocalDraftActionVisible => false;

    public string PrimaryActionText => _shell.CurrentSectionPrimaryActionLabel;

    public bool CanRunPrimaryAction => _shell.IsCurrentSectionPrimaryActionEnabled;

    public ICommand PrimaryActionCommand => _shell.RunPrimaryActionCommand;

    /// <summary>
    /// A new list is built on every read with IsSelected taken from SelectedMode, which is why
    /// OnSelectedModeChanged raises Tabs.
    /// </summary>
    public IReadOnlyList<WorkspaceTabViewModel> Tabs =>
    [
        Tab("Details", "Document fields"),
        Tab("Lines", "Line items"),
        Tab("Timeline", "Source and local events"),
        Tab("Corrections", "Void, credit note and write-off")
    ];

    [ObservableProperty]
    private string _selectedMode;

    public bool IsDetailsVisible => SelectedMode == "Details";
    public bool IsLinesVisible => SelectedMode == "Lines";
    public bool IsTimelineVisible => SelectedMode == "Timeline";
    public bool IsCorrectionsVisible => SelectedMode == "Corrections";
    public bool IsTimelineEmptyVisible => IsTimelineVisible && TimelineRows.Count == 0;

    /// <summary>
    /// Void, credit note and write-off; void is the one destructive action. The bar shows contextual and
    /// secondary actions, so void is contextual.
    /// </summary>
    public WorkspaceActionBarViewModel Actions => new(
    [
        Action("void", "Void", InteractionActionGroup.Contextual, _shell.CanVoidSelectedDocument, _shell.DocumentVoidActionDetail, _shell.VoidSelectedDocumentCommand),
        Action("credit-note", "Raise credit note", InteractionActionGroup.Secondary, WriteOffRows.Any(row => row.Number == Row?.Reference), "Credits the amount entered against the posted document's balance.", _shell.CreateCreditNoteForSelectedDocumentCommand),
        Action("write-off", "Write off ticked balances", InteractionActionGroup.Secondary, WriteOffRows.Count > 0, "Writes off each ticked balance.", _shell.WriteOffSelectedBalancesCommand),
        Action("write-off-csv", "Export write-offs CSV", InteractionActionGroup.Secondary, WriteOffRows.Count > 0, "Saves the ticked write-offs as CSV.", _shell.WriteOffExportCsvCommand)
    ]);

    /// <summary>
    /// The visibility flags are computed properties, so each one must be raised here or the view
    /// keeps showing the old tab.
    /// </summary>
    partial void OnSelectedModeChanged(string value)
    {
        OnPropertyChanged(nameof(Tabs));
        OnPropertyChanged(nameof(IsDetailsVisible));
        OnPropertyChanged(nameof(IsLinesVisible));
        OnPropertyChanged(nameof(IsTimelineVisible));
        OnPropertyChanged(nameof(IsCorrectionsVisible));
        OnPropertyChanged(nameof(IsTimelineEmptyVisible));
    }

    [RelayCommand]
    private void SelectTab(WorkspaceTabViewModel? tab)
    {
        // A null tab is ignored. The generated setter runs OnSelectedModeChanged only when the
        // name differs from the current mode.
        if (tab is not null)
        {
            SelectedMode = tab.Name;
        }
    }

    /// <summary>
    /// Every derived value follows the shell's section and selected document.
    /// </summary>
    internal void NotifyChanged() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Only the key "void" is marked destructive; every other action is marked financial.
    /// </summary>
    private static WorkspaceActionItemViewModel Action(string key, string label, InteractionActionGroup group, bool enabled, string message, ICommand command) =>
        new(new InteractionActionPresentation(key, label, group, 0, true, enabled, message, null,
            key == "void" ? InteractionActionSignificance.Destructive : InteractionActionSignificance.Financial), command);

    /// <summary>
    /// The tab name fills both of the first two arguments; the tab is selected when it equals
    /// SelectedMode.
    /// </summary>
    private WorkspaceTabViewModel Tab(string name, string detail) => new(name, name, SelectedMode == name, detail);
}

/// <summary>
/// A posted local document with a balance, ticked to be written off.
/// </summary>
public sealed partial class WriteOffDocumentRowViewModel(Guid draftId, string number, string contactName, string originalAmountDisplay, string writeOffAmount)
    : ObservableObject
{
    public Guid DraftId { get; } = draftId;

    /// <summary>
    /// The credit-note action is enabled only when some row's Number equals the selected document's
    /// Reference.
    /// </summary>
    public string Number { get; } = number;

    public string ContactName { get; } = contactName;

    public string OriginalAmountDisplay { get; } = originalAmountDisplay;

    /// <summary>
    /// Only the tick and the amount can change after construction; the other values are fixed.
    /// </summary>
    [ObservableProperty]
    private bool _isWrittenOff;

    [ObservableProperty]
    private string _writeOffAmount = writeOffAmount;
}
