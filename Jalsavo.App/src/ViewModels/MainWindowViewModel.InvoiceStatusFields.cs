/*
 * Holds the main window's observable state for the sales/purchase intent and invoice draft panels
 * as private fields. The CommunityToolkit source generator turns each field into a public bindable
 * property that raises change notifications. The class is partial, so the generated properties and
 * any code that assigns these fields combine into one view model. The string defaults are the
 * placeholder messages shown before anything is selected.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each [ObservableProperty] field yields a property named from the field without its
    /// underscore and with an upper-case first letter, for example _salesPurchaseIntentReference
    /// becomes SalesPurchaseIntentReference; bindings must use the generated name, and writes
    /// should go through it so change events fire.
    /// </summary>
    [ObservableProperty]
    private string _salesPurchaseIntentReference;

    [ObservableProperty]
    private string _salesPurchaseIntentPartyLabel;

    [ObservableProperty]
    private string _salesPurchaseIntentParty;

    [ObservableProperty]
    private string _salesPurchaseIntentDate;

    [ObservableProperty]
    private string _salesPurchaseIntentAmount;

    [ObservableProperty]
    private string _salesPurchaseIntentRelatedDocument;

    [ObservableProperty]
    private string _salesPurchaseIntentNote;

    [ObservableProperty]
    private string _salesPurchaseIntentStatus;

    [ObservableProperty]
    private InvoiceRenderPreviewViewModel? _selectedInvoiceRenderPreview;

    [ObservableProperty]
    private string _invoiceRenderStatus = "Select an invoice row, then render or refresh preview.";

    [ObservableProperty]
    private string _invoiceDraftSourceStripStatus = "Select an invoice draft to understand where it came from.";

    [ObservableProperty]
    private string _invoiceDraftOverlayStripStatus = "Local overlay status appears here when the selected invoice draft has saved local overlay data.";

    [ObservableProperty]
    private string _invoiceDraftPostingStripStatus = "Posting status appears here when the selected invoice draft has outbound posting history.";

    [ObservableProperty]
    private string _invoiceDraftValidationStripStatus = "Select an invoice draft to check required fields and line totals.";

    [ObservableProperty]
    private string _invoiceDraftSyncStripStatus = "Select an invoice draft to understand whether it is waiting for review or posting.";

    [ObservableProperty]
    private string _invoiceDraftSourceSummaryTitle = "No invoice draft selected";

    [ObservableProperty]
    private string _invoiceDraftSourceSummaryDetail = "Choose an invoice draft to see where it came from before reviewing or posting.";

    [ObservableProperty]
    private string _invoiceDraftValidationSummaryTitle = "No invoice draft selected";

    [ObservableProperty]
    private string _invoiceDraftValidationSummaryDetail = "Choose an invoice draft to check whether it is ready for posting.";

    /// <summary>
    /// Starts false with an empty title and detail, so the temporal decision block is hidden and
    /// blank until these three are assigned.
    /// </summary>
    [ObservableProperty]
    private bool _isInvoiceDraftTemporalDecisionVisible;

    [ObservableProperty]
    private string _invoiceDraftTemporalDecisionTitle = string.Empty;

    [ObservableProperty]
    private string _invoiceDraftTemporalDecisionDetail = string.Empty;

    /// <summary>
    /// Both validation flags start false, so neither the ready state nor the issue state is shown
    /// initially.
    /// </summary>
    [ObservableProperty]
    private bool _isInvoiceDraftValidationReady;

    [ObservableProperty]
    private bool _hasInvoiceDraftValidationIssues;

    [ObservableProperty]
    private bool _isPersistedInvoiceOverlay;

    [ObservableProperty]
    private bool _canPostInvoiceDraft;

    [ObservableProperty]
    private bool _isCompactInvoiceListLayout;

    /// <summary>
    /// The page counter starts at 1, not 0.
    /// </summary>
    [ObservableProperty]
    private int _currentWorkItemPage = 1;

    [ObservableProperty]
    private bool _isImportGardeVoBackupConfirmationOpen;

    [ObservableProperty]
    private string _importGardeVoBackupConfirmationTitle = "Replace GardeVo accounting backup?";
}
