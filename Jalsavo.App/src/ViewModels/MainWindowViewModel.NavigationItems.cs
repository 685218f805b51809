/*
 * Adds to the main window view model a helper that reads strings from a JSON array at a path, and
 * a command that voids the selected posted local document. It also defines the view models for
 * navigation rows and their nested sub-items. The void command sends the draft's id and revision,
 * then reloads the draft and the ledger to find the reversal journal. It pushes the result into
 * the draft rows, the local overlay, the settlement state and the company file database before
 * updating the status text. Navigation rows take their brushes from a label-keyed colour plus
 * their selection state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Common;
using Jalsavo.Reporting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;


namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private enum BusinessDocumentRenderKind
    {
        Invoice = 0,
        Quote = 1,
        CreditNote = 2,
        RecurringInvoice = 3,
        PurchaseRequest = 4,
        PurchaseOrder = 5,
    }

    /// <summary>
    /// Runs lazily, so the JSON is parsed only when enumeration starts, and malformed JSON throws
    /// there rather than at the call. Empty or whitespace input, an unresolved path, or a non-array
    /// value all yield nothing.
    /// </summary>
    private static IEnumerable<string> EnumerateJsonPathStrings(
        string json,
        string path,
        Func<JsonElement, string> selector)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }

        // The document stays alive until enumeration ends, so each element is still valid when the
        // selector runs; the selector must pull out its string before the next element.
        using var document = JsonDocument.Parse(json);
        if (!TryGetJsonPath(document.RootElement, path, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in array.EnumerateArray())
        {
            yield return selector(element);
        }
    }

    [RelayCommand]
    private async Task VoidSelectedDocumentAsync()
    {
        var row = SelectedDocumentRow;
        if (row is null)
        {
            DraftWorkflowStatus = "Select a posted local document before voiding.";
            return;
        }

        // When voiding isn't allowed or no draft matches the row, the status shows
        // DocumentVoidActionDetail instead, which explains the refusal.
        if (!CanVoidSelectedDocument || !TryGetDraftForLocalOverlayRow(row, out var draft))
        {
            DraftWorkflowStatus = DocumentVoidActionDetail;
            NotifyWorkspaceSurfaceChanged();
            NotifyContextRailChanged();
            return;
        }

        try
        {
            // A reference-less draft is labelled by its id in "N" format (32 hex digits, no
            // hyphens). With revision 3 the key string becomes "desktop-void-<32 hex>-3", so the
            // same draft and revision always produce the same key.
            var correction = await _accountingClient.VoidPostedDocumentAsync(
                new VoidPostedDocumentCommand(
                    _accountingClient.OrganisationId,
                    draft.DraftId,
                    _accountingClient.ActorUserId,
                    draft.Revision,
                    "Void " + (draft.Reference ?? draft.DraftId.ToString("N")),
                    $"desktop-void-{draft.DraftId:N}-{draft.Revision}"));

            // The draft is reloaded after voiding, so the updates below use its post-void state
            // and revision rather than the copy taken before the call.
            var voided = await _accountingClient.GetDraftAsync(draft.DraftId);
            var ledgerEntries = await _accountingClient.ListLedgerEntriesAsync();
            // This may find nothing, in which case the ledger view is left alone and the status
            // reports the journal as "recorded".
            var reversalEntry = ledgerEntries.FirstOrDefault(entry => IsReversalEntryForCorrection(entry, correction));

            _selectedDraft = voided;
            UpsertDraftRow(voided, true);
            InsertOrUpdateLocalOverlayWorkItem(voided, false);
            ApplySettlementToLocalOverlayWorkItem(voided, correction.SettlementState, true);
            // Persisting comes after the in-memory row, overlay and settlement updates, all from
            // the same reloaded draft.
            _companyFileDatabase.SaveDraft(voided, SourceReferenceForDraft(voided));
            if (reversalEntry is not null)
            {
                _selectedPostedEntry = reversalEntry;
                await ShowPostedLedgerAsync([PostedJournalRow(reversalEntry, null, reversalEntry.SourceType)]);
            }

            RefreshLocalAccountingActivityFeedRecords();
            var journal = reversalEntry?.JournalNumber.ToString(CultureInfo.InvariantCulture) ?? "recorded";
            DraftWorkflowStatus =
                $"Voided {voided.Reference ?? voided.DraftId.ToString("N")} with reversal journal {journal}; settlement is {correction.SettlementState.SettlementStatus}.";
            SelectedDocumentWorkspaceMode = "View";
            NotifyWorkspaceSurfaceChanged();
            NotifyContextRailChanged();
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or ConcurrencyConflictException
                                              or EntityNotFoundException)
        {
            // Only the four filtered exception types become status text; any other exception
            // propagates out of the command.
            DraftWorkflowStatus = exception.Message;
            NotifyWorkspaceSurfaceChanged();
            NotifyContextRailChanged();
        }
    }
}

public sealed partial class NavigationItemViewModel : ObservableObject
{
    public NavigationItemViewModel(
        string label,
        string description,
        string iconPath,
        IReadOnlyList<NavigationSubItemViewModel> subItems,
        string sectionKey)
    {
        Label = label;
        Description = description;
        IconPath = iconPath;
        SubItems = subItems;
        SectionKey = sectionKey;
    }

    public string Label { get; }

    public string Description { get; }

    public string IconPath { get; }

    public IReadOnlyList<NavigationSubItemViewModel> SubItems { get; }

    public string SectionKey { get; }

    /// <summary>
    /// Labels must match exactly; any unknown label falls back to the same colour as "Ledger".
    /// </summary>
    public string IconTintBaseHex =>
        Label switch
        {
            "Dashboard" => "#4A6FA5",
            "Sales" => "#4D8B5C",
            "Purchases" => "#B8864A",
            "Banking" => "#3F7AA8",
            "Contacts & Relationships" => "#7A68B3",
            "Items" => "#4F9A93",
            "Projects" => "#C16E52",
            "Fixed Assets" => "#4E8B7A",
            "Payroll" => "#8B6BA8",
            "Ledger" => "#5B7AA3",
            "Evidence" => "#8A7A62",
            "Reports" => "#5A85B5",
            "Sync" => "#5B95D6",
            "Settings" => "#7A7F89",
            _ => "#5B7AA3"
        };

    public string NavigationIconTintBrush
    {
        get
        {
            // Drops the base colour's '#' and prefixes an alpha byte to form #AARRGGBB. For
            // example, selected "Sales" gives "#4D4D8B5C" and unselected gives "#2E4D8B5C".
            var alpha = IsSelected ? "#4D" : "#2E";
            var baseHex = IconTintBaseHex;
            return alpha + baseHex.Substring(1, baseHex.Length - 1);
        }
    }

    /// <summary>
    /// A selected row gets the fainter 2E alpha of its own colour; an unselected row has no
    /// background.
    /// </summary>
    public string NavigationRowBackgroundBrush =>
        IsSelected
            ? "#2E" + IconTintBaseHex.Substring(1, IconTintBaseHex.Length - 1)
            : "Transparent";

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Without these notifications, bindings to the two computed brushes would keep showing the old
    /// selection state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavigationIconTintBrush))]
    [NotifyPropertyChangedFor(nameof(NavigationRowBackgroundBrush))]
    private bool _isSelected;
}

public sealed partial class NavigationSubItemViewModel : ObservableObject
{
    public NavigationSubItemViewModel(
        string label,
        string sectionKey,
        string parentLabel,
        IReadOnlyList<NavigationSubItemViewModel>? children = null,
        string? badge = null,
        bool isDisabled = false)
    {
        Label = label;
        SectionKey = sectionKey;
        ParentLabel = parentLabel;
        // Null children become an empty array and a null badge becomes an empty string, so
        // HasChildren and bindings never see null.
        Children = children ?? Array.Empty<NavigationSubItemViewModel>();
        Badge = badge ?? string.Empty;
        IsDisabled = isDisabled;
    }

    /// <summary>
    /// Id and Route both return SectionKey, and Title returns Label, so these pairs can never
    /// diverge.
    /// </summary>
    public string Id => SectionKey;

    public string Label { get; }

    public string Title => Label;

    public string SectionKey { get; }

    public string Route => SectionKey;

    public string ParentLabel { get; }

    public IReadOnlyList<NavigationSubItemViewModel> Children { get; }

    public bool HasChildren => Children.Count > 0;

    public string Badge { get; }

    public bool IsDisabled { get; }

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isExpanded;
}
