/*
 * Holds the invoice editor's bindable state as source-generated observable properties. It covers
 * the lookup dialog flags, search text, categories and status, plus the current customer, item,
 * account, tax rate, unit and draft-line selections. It also holds the draft totals, validation
 * text and the sales/purchase intent editor fields. Each field becomes a public property that
 * raises change notifications, so views bind to the generated names.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit names each property by dropping the underscore and capitalizing, giving
    /// IsCustomerLookupOpen here, so renaming a field also renames what bindings refer to.
    /// </summary>
    [ObservableProperty]
    private bool _isCustomerLookupOpen;

    [ObservableProperty]
    private bool _isInvoiceItemLookupOpen;

    [ObservableProperty]
    private string _invoiceEditorTitle;

    [ObservableProperty]
    private string _invoiceEditorSubtitle;

    /// <summary>
    /// Selections are nullable, and null stands for nothing chosen, so readers must check for null
    /// before use.
    /// </summary>
    [ObservableProperty]
    private InvoiceSourceDocumentViewModel? _selectedInvoiceSourceDocument;

    [ObservableProperty]
    private bool _isInvoiceTemporalSelectorVisible;

    [ObservableProperty]
    private string _invoiceTemporalStatus;

    [ObservableProperty]
    private TemporalDocumentVersionOptionViewModel? _selectedInvoiceTemporalVersion;

    [ObservableProperty]
    private InvoiceCustomerOptionViewModel? _selectedInvoiceCustomer;

    [ObservableProperty]
    private InvoiceItemOptionViewModel? _selectedInvoiceItem;

    [ObservableProperty]
    private string _invoiceItemLookupSearch;

    [ObservableProperty]
    private string _selectedInvoiceItemCategory;

    /// <summary>
    /// Held apart from SelectedInvoiceItem, so the row highlighted in the lookup and the item
    /// chosen for the editor are two separate values.
    /// </summary>
    [ObservableProperty]
    private InvoiceItemOptionViewModel? _selectedInvoiceLookupItem;

    [ObservableProperty]
    private string _invoiceItemLookupStatus;

    [ObservableProperty]
    private string _customerLookupSearch;

    [ObservableProperty]
    private string _selectedCustomerLookupCategory;

    [ObservableProperty]
    private InvoiceCustomerOptionViewModel? _selectedCustomerLookupCustomer;

    [ObservableProperty]
    private string _customerLookupStatus;

    [ObservableProperty]
    private InvoiceAccountOptionViewModel? _selectedInvoiceAccount;

    [ObservableProperty]
    private InvoiceTaxRateOptionViewModel? _selectedInvoiceTaxRate;

    [ObservableProperty]
    private InvoiceUnitOptionViewModel? _selectedInvoiceUnit;

    [ObservableProperty]
    private InvoiceDraftLineViewModel? _selectedInvoiceDraftLine;

    /// <summary>
    /// Totals are typed as strings, so any arithmetic must be done before a value is assigned here.
    /// </summary>
    [ObservableProperty]
    private string _invoiceDraftSubtotal;

    [ObservableProperty]
    private string _invoiceDraftTaxTotal;

    [ObservableProperty]
    private string _invoiceDraftTotal;

    [ObservableProperty]
    private string _invoiceDraftValidationStatus;

    [ObservableProperty]
    private bool _isInvoiceRenderPreviewOpen;

    [ObservableProperty]
    private bool _isSalesPurchaseIntentEditorOpen;

    [ObservableProperty]
    private string _salesPurchaseIntentTitle;

    [ObservableProperty]
    private string _salesPurchaseIntentSubtitle;

    [ObservableProperty]
    private string _salesPurchaseIntentEntityType;
}
