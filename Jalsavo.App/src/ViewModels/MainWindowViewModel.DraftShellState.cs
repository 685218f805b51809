/*
 * Holds the observable state behind the draft editor, the dashboard activity filters, the current
 * selections and the shell layout, each with a generated change hook. The hooks pass edits on to
 * shared helpers: editing a draft field discards the optimised-VAT derived lines, and amount edits
 * also resync the invoice preview. Date text and date pickers keep each other in step. Selection
 * changes refresh guidance, command state and document detail, while width, rail and modal flags
 * feed the shell rail calculations.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Payroll;
using Jalsavo.Application.Reporting;
using Jalsavo.Application.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Dashboard activity filters start at these labels, and changing either one re-projects the
    /// view state from the dataset already loaded.
    /// </summary>
    [ObservableProperty] private string _dashboardActivityActor = "All users";
    [ObservableProperty] private string _dashboardActivityEntityType = "All entities";
    [ObservableProperty] private DraftDocumentTypeOptionViewModel _selectedDraftDocumentType;
    [ObservableProperty] private string _draftReference;
    [ObservableProperty] private string _draftDescription;
    [ObservableProperty] private string _draftAccountCode;
    [ObservableProperty] private string _draftQuantity;
    [ObservableProperty] private string _draftUnitAmount;
    [ObservableProperty] private string _draftTaxAmount;
    [ObservableProperty] private string _invoiceDate;
    [ObservableProperty] private DateTimeOffset? _invoiceDatePickerDate;
    [ObservableProperty] private string _invoiceDueDate;
    [ObservableProperty] private DateTimeOffset? _invoiceDueDatePickerDate;
    [ObservableProperty] private string _invoiceCurrencyCode;
    [ObservableProperty] private string _selectedLineAmountType;
    [ObservableProperty] private string _draftWorkflowStatus;
    [ObservableProperty] private string _xeroPullStatus;
    [ObservableProperty] private string _attachmentStatus;
    [ObservableProperty] private string _salesInvoiceOverlayStatus;
    [ObservableProperty] private string _resetLocalDemoCompanyLabel;
    [ObservableProperty] private DraftWorkflowRowViewModel _selectedDraftRow;
    [ObservableProperty] private WorkItemRowViewModel _selectedWorkItemRow;
    [ObservableProperty] private WorkItemRowViewModel _selectedReferenceDetailRow;
    /// <summary>
    /// Initial layout widths come from class constants. The context rail starts at its hidden
    /// width.
    /// </summary>
    [ObservableProperty] private double _selectorPaneWidth = SelectorPaneDefaultWidth;
    [ObservableProperty] private double _contextRailWidth = HiddenContextRailWidth;
    [ObservableProperty] private double _workspaceNavigationRailWidth = WorkspaceNavigationRailExpandedWidth;
    [ObservableProperty] private bool _isDomainRailManuallyCollapsed;
    [ObservableProperty] private bool _isNavigationSubmenuOverlayOpen;
    [ObservableProperty] private double _shellAvailableWidth;
    [ObservableProperty] private bool _isReferenceDetailModalOpen;
    [ObservableProperty] private bool _isInvoiceDraftModalOpen;
    [ObservableProperty] private bool _isInvoiceEditorEditable;

    partial void OnDashboardActivityActorChanged(string value)
    {
        RefreshProjectedViewStateFromCurrentDataset();
    }

    partial void OnDashboardActivityEntityTypeChanged(string value)
    {
        RefreshProjectedViewStateFromCurrentDataset();
    }

    /// <summary>
    /// Switching the document type discards any derived lines built for the previous type.
    /// </summary>
    partial void OnSelectedDraftDocumentTypeChanged(DraftDocumentTypeOptionViewModel value)
    {
        ClearOptimisedVatDerivedDraftLines();
    }

    partial void OnDraftDescriptionChanged(string value)
    {
        // The hook reads the backing field. With no type selected, the null-conditional yields
        // null, which never equals ManualJournal, so derived lines are cleared. Only a
        // ManualJournal draft keeps them when its description changes.
        if (!string.Equals(_selectedDraftDocumentType?.DocumentType, FinancialDocumentKinds.ManualJournal, StringComparison.Ordinal))
        {
            ClearOptimisedVatDerivedDraftLines();
        }
    }

    partial void OnDraftAccountCodeChanged(string value)
    {
        ClearOptimisedVatDerivedDraftLines();
    }

    partial void OnDraftQuantityChanged(string value)
    {
        ClearOptimisedVatDerivedDraftLines();
    }

    /// <summary>
    /// Unit amount, tax amount and line amount type also resync the preview. Quantity and account
    /// code only clear derived lines.
    /// </summary>
    partial void OnDraftUnitAmountChanged(string value)
    {
        ClearOptimisedVatDerivedDraftLines();
        SyncInvoiceDraftPreviewFromState();
    }

    partial void OnDraftTaxAmountChanged(string value)
    {
        ClearOptimisedVatDerivedDraftLines();
        SyncInvoiceDraftPreviewFromState();
    }

    partial void OnInvoiceDateChanged(string value)
    {
        // The text is first pushed to the picker, and only then are derived lines cleared.
        SyncInvoiceDatePickerDateFromText(value);
        ClearOptimisedVatDerivedDraftLines();
    }

    partial void OnInvoiceDatePickerDateChanged(DateTimeOffset? value)
    {
        // A cleared picker (null) leaves the typed text untouched.
        if (!value.HasValue)
        {
            return;
        }

        // Keeps only the date part, formatted in DocumentDateFormat with the invariant culture.
        // When this already matches the trimmed text, nothing is written, so OnInvoiceDateChanged
        // does not run a second time. For example, text that matches apart from a trailing space
        // stays as it is.
        var normalizedValue = value.Value.Date.ToString(DocumentDateFormat, CultureInfo.InvariantCulture);
        if (!string.Equals(InvoiceDate?.Trim(), normalizedValue, StringComparison.Ordinal))
        {
            InvoiceDate = normalizedValue;
        }
    }

    partial void OnInvoiceDueDateChanged(string value)
    {
        SyncInvoiceDueDatePickerDateFromText(value);
        ClearOptimisedVatDerivedDraftLines();
    }

    partial void OnInvoiceDueDatePickerDateChanged(DateTimeOffset? value)
    {
        if (!value.HasValue)
        {
            return;
        }

        // Same normalise-and-compare step as the invoice date, so a matching due date causes no
        // write back.
        var normalizedValue = value.Value.Date.ToString(DocumentDateFormat, CultureInfo.InvariantCulture);
        if (!string.Equals(InvoiceDueDate?.Trim(), normalizedValue, StringComparison.Ordinal))
        {
            InvoiceDueDate = normalizedValue;
        }
    }

    partial void OnSelectedLineAmountTypeChanged(string value)
    {
        ClearOptimisedVatDerivedDraftLines();
        SyncInvoiceDraftPreviewFromState();
    }

    /// <summary>
    /// Steps run in order: guidance, command state, account code derivation from scan signals, then
    /// invoice hydration. The modal context is keyed by SelectedActivityRow's DocumentKey, not by
    /// the new draft row.
    /// </summary>
    partial void OnSelectedDraftRowChanged(DraftWorkflowRowViewModel value)
    {
        UpdateDraftWorkflowGuidance(value);
        NotifyDraftWorkflowCommandState();
        AutoDeriveAccountCodeFromScanSignals(value);
        HydrateInvoiceDraftFromDocumentDetail();
        UpdateProjectedModalDocumentContext(SelectedActivityRow?.DocumentKey);
    }

    /// <summary>
    /// Choosing another work item closes any open reference-detail modal and clears its row. That
    /// clearing runs OnSelectedReferenceDetailRowChanged with null before the new item's detail and
    /// guidance are applied. A null selection, or the detail's own row replaced by its update,
    /// leaves the modal as it is.
    /// </summary>
    partial void OnSelectedWorkItemRowChanged(WorkItemRowViewModel value)
    {
        ApplySelectedClaimToState(value);

        // If the new item shares the open detail's Reference, the modal stays open.
        if (value is not null && value.Reference != SelectedReferenceDetailRow?.Reference)
        {
            IsReferenceDetailModalOpen = false;
            SelectedReferenceDetailRow = null;
        }

        // Detail and guidance are applied for the new value even when it is null.
        HydrateWorkItemDocumentDetail(value);
        UpdateWorkItemWorkflowGuidance(value);
        NotifyWorkItemWorkflowCommandState();
    }

    /// <summary>
    /// Here guidance and command state are refreshed before the detail is hydrated, the reverse of
    /// the order in the work-item hook.
    /// </summary>
    partial void OnSelectedReferenceDetailRowChanged(WorkItemRowViewModel value)
    {
        UpdateWorkItemWorkflowGuidance(value);
        NotifyWorkItemWorkflowCommandState();
        HydrateWorkItemDocumentDetail(value);
    }

    /// <summary>
    /// Direct width changes only update metrics. Collapse, overlay and available-width changes call
    /// RecalculateShellRailWidths instead.
    /// </summary>
    partial void OnSelectorPaneWidthChanged(double value)
    {
        UpdateShellRailMetrics();
    }

    partial void OnContextRailWidthChanged(double value)
    {
        UpdateShellRailMetrics();
    }

    partial void OnWorkspaceNavigationRailWidthChanged(double value)
    {
        UpdateShellRailMetrics();
    }

    partial void OnIsDomainRailManuallyCollapsedChanged(bool value)
    {
        // Widths are recalculated first. Expanding the rail (false) then closes the submenu
        // overlay, and if the overlay was open its hook runs a second recalculation.
        RecalculateShellRailWidths();

        if (!value)
        {
            IsNavigationSubmenuOverlayOpen = false;
        }
    }

    partial void OnIsNavigationSubmenuOverlayOpenChanged(bool value)
    {
        RecalculateShellRailWidths();
    }

    partial void OnShellAvailableWidthChanged(double value)
    {
        RecalculateShellRailWidths();
    }

    /// <summary>
    /// Opening or closing either modal also updates the rail metrics.
    /// </summary>
    partial void OnIsReferenceDetailModalOpenChanged(bool value)
    {
        UpdateShellRailMetrics();
    }

    partial void OnIsInvoiceDraftModalOpenChanged(bool value)
    {
        UpdateShellRailMetrics();
    }

    partial void OnIsInvoiceEditorEditableChanged(bool value)
    {
        // Editability affects both command sets, so the draft and work-item command states are
        // both re-evaluated.
        NotifyDraftWorkflowCommandState();
        NotifyWorkItemWorkflowCommandState();
    }
}
