/*
 * Keeps the toolbar state of a statement screen whose labels, entity list and report building all
 * come from one swappable data provider. The label properties read straight through to the
 * provider and hold no state of their own, so SetProvider re-announces them all together.
 * RefreshEntityOptions fills the entity dropdown, and BuildSingle and GenerateRun store their
 * results in observable properties. Both RefreshEntityOptions and GenerateRun try to keep the
 * user's current selection. Derived flags such as IsSingleEntityMode and HasSelectedEntity are
 * raised from the generated change hooks of the fields they depend on.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Holds toolbar-level state for the Entity-statement harness (vendor or
/// customer). Provider-agnostic: the active provider drives every label,
/// breadcrumb, picker title, footer noun, and entity-picker provider.
/// </summary>
public sealed partial class EntityStatementHarnessViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because SetProvider replaces it; every label property reads it on each get, so
    /// no copy goes stale.
    /// </summary>
    private IEntityStatementDataProvider _provider;

    public EntityStatementHarnessViewModel(IEntityStatementDataProvider provider)
    {
        _provider = provider;
    }

    public ObservableCollection<EntityStatementEntityOption> EntityOptions { get; } = new();
    public ObservableCollection<EntityStatementRunItem> RunItems { get; } = new();

    public IEntityStatementDataProvider Provider => _provider;

    public string ProviderKey         => _provider.ProviderKey;
    public string EntityTypeSingular  => _provider.EntityTypeSingular;
    public string EntityTypePlural    => _provider.EntityTypePlural;
    public string StatementTitle      => _provider.StatementTitle;
    public string Breadcrumb          => _provider.Breadcrumb;
    public string DocumentPluralLabel => _provider.DocumentPluralLabel;
    public string OpenDocumentOptionLabel => _provider.OpenDocumentOptionLabel;
    public string ZeroBalanceOptionLabel  => _provider.ZeroBalanceOptionLabel;
    public string ActivityLabel       => _provider.ActivityLabel;
    public string EmptySelectionMessage   => _provider.EmptySelectionMessage;
    public string EmptyStatementMessage   => _provider.EmptyStatementMessage;
    public string FooterNounSummary   => _provider.FooterNounSummary;
    public string DocumentSectionKey  => _provider.DocumentSectionKey;

    public EntityStatementActionAvailability ActionAvailability => _provider.ActionAvailability;

    [ObservableProperty]
    private EntityStatementMode _mode = EntityStatementMode.SingleEntity;

    /// <summary>
    /// Both flags and ModeDisplay are announced by OnModeChanged, since they have no backing
    /// fields.
    /// </summary>
    public bool IsSingleEntityMode => Mode == EntityStatementMode.SingleEntity;
    public bool IsStatementRunMode => Mode == EntityStatementMode.StatementRun;

    [ObservableProperty]
    private string _selectedEntityId = string.Empty;

    /// <summary>
    /// Whitespace-only ids count as no selection, matching the blank checks in RefreshEntityOptions
    /// and BuildSingle.
    /// </summary>
    public bool HasSelectedEntity => !string.IsNullOrWhiteSpace(SelectedEntityId);

    [ObservableProperty]
    private EntityStatementReportModel? _singleStatement;

    [ObservableProperty]
    private EntityStatementRunResult? _runResult;

    [ObservableProperty]
    private EntityStatementRunItem? _selectedRunItem;

    /// <summary>
    /// Changes to RunItems do not raise this by themselves; GenerateRun raises it after refilling
    /// the collection.
    /// </summary>
    public bool HasRunItems => RunItems.Count > 0;

    public string ModeDisplay =>
        Mode == EntityStatementMode.StatementRun ? "Statement run" : "Single entity";

    /// <summary>
    /// Swaps the entity provider. Clears every selection / results that were
    /// specific to the prior provider.
    /// </summary>
    public void SetProvider(IEntityStatementDataProvider provider)
    {
        // The same instance means there is nothing to reset; any other instance, even one of the
        // same type, clears all selections and results.
        if (ReferenceEquals(_provider, provider))
            return;

        _provider = provider;

        // Ids, reports and run items from the old provider need not match the new provider's
        // entities, so everything is cleared before the labels are re-announced.
        SelectedEntityId = string.Empty;
        SingleStatement = null;
        RunResult = null;
        SelectedRunItem = null;
        EntityOptions.Clear();
        RunItems.Clear();

        // Without this, bindings to the pass-through labels would keep showing the old provider's
        // text.
        NotifyProviderChanged();
    }

    /// <summary>
    /// Refresh the entity dropdown.
    /// </summary>
    public void RefreshEntityOptions(EntityStatementOptions options)
    {
        // Captured before Clear so the old selection can be checked against the rebuilt list.
        var previousSelection = SelectedEntityId;

        EntityOptions.Clear();
        foreach (var option in _provider.ListSelectableEntities(options))
            EntityOptions.Add(option);

        // The selection survives only if an option has the same id, ignoring case: a previous
        // "v-01" is kept when the new list holds "V-01", and cleared when no option matches.
        if (!string.IsNullOrWhiteSpace(previousSelection)
            && !EntityOptions.Any(o => string.Equals(
                o.EntityId, previousSelection, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedEntityId = string.Empty;
        }

        // Raised even when the selection is unchanged, so bound controls re-evaluate after the
        // list is rebuilt.
        OnPropertyChanged(nameof(HasSelectedEntity));
    }

    /// <summary>
    /// Build a single-entity statement using the supplied toolbar options.
    /// </summary>
    public EntityStatementReportModel? BuildSingle(EntityStatementOptions options)
    {
        // Uses the id in options, not SelectedEntityId; a blank id clears any earlier report
        // instead of leaving a stale one visible.
        if (string.IsNullOrWhiteSpace(options.SelectedEntityId))
        {
            SingleStatement = null;
            return null;
        }

        SingleStatement = _provider.BuildSingleStatement(options.SelectedEntityId, options);
        return SingleStatement;
    }

    /// <summary>
    /// Generate a statement run.
    /// </summary>
    public EntityStatementRunResult GenerateRun(EntityStatementOptions options)
    {
        // Remembered before the run replaces RunItems, so the same entity can be selected again
        // among the new items.
        var prevSelectedId = SelectedRunItem?.Entity.EntityId ?? string.Empty;

        var result = _provider.BuildStatementRun(options);
        RunResult = result;

        RunItems.Clear();
        foreach (var item in result.Items)
            RunItems.Add(item);

        // Becomes null when that entity is absent from the new run; when several items match
        // ignoring case, the first one is chosen.
        SelectedRunItem = string.IsNullOrWhiteSpace(prevSelectedId)
            ? null
            : RunItems.FirstOrDefault(item => string.Equals(
                item.Entity.EntityId, prevSelectedId, StringComparison.OrdinalIgnoreCase));

        OnPropertyChanged(nameof(HasRunItems));
        return result;
    }

    partial void OnModeChanged(EntityStatementMode value)
    {
        OnPropertyChanged(nameof(IsSingleEntityMode));
        OnPropertyChanged(nameof(IsStatementRunMode));
        OnPropertyChanged(nameof(ModeDisplay));
    }

    partial void OnSelectedEntityIdChanged(string value)
    {
        OnPropertyChanged(nameof(HasSelectedEntity));
    }

    private void NotifyProviderChanged()
    {
        OnPropertyChanged(nameof(Provider));
        OnPropertyChanged(nameof(ProviderKey));
        OnPropertyChanged(nameof(EntityTypeSingular));
        OnPropertyChanged(nameof(EntityTypePlural));
        OnPropertyChanged(nameof(StatementTitle));
        OnPropertyChanged(nameof(Breadcrumb));
        OnPropertyChanged(nameof(DocumentPluralLabel));
        OnPropertyChanged(nameof(OpenDocumentOptionLabel));
        OnPropertyChanged(nameof(ZeroBalanceOptionLabel));
        OnPropertyChanged(nameof(ActivityLabel));
        OnPropertyChanged(nameof(EmptySelectionMessage));
        OnPropertyChanged(nameof(EmptyStatementMessage));
        OnPropertyChanged(nameof(FooterNounSummary));
        OnPropertyChanged(nameof(DocumentSectionKey));
        OnPropertyChanged(nameof(ActionAvailability));
    }
}
