/*
 * Holds the contact display texts of the main window view model as string fields. The
 * CommunityToolkit MVVM generator turns each [ObservableProperty] field into a public property
 * named with a capital first letter, which raises change notifications so bound views refresh when
 * it is set. Every field starts as an empty string, so bindings show blank text until a value is
 * assigned.
 */
using Jalsavo.Application;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The class must stay partial because the generator adds the ContactLocalOverlayRevision
    /// property in a separate part of it.
    /// </summary>
    [ObservableProperty]
    private string contactLocalOverlayRevision = "";

    [ObservableProperty]
    private string contactLocalOverlayModified = "";

    [ObservableProperty]
    private string contactSyncMappingDetail = "";

    [ObservableProperty]
    private string contactNotesDetail = "";

    [ObservableProperty]
    private string contactAttachmentsDetail = "";

    [ObservableProperty]
    private string contactSalesActivityDisplay = "";

    [ObservableProperty]
    private string contactPurchaseActivityDisplay = "";

    [ObservableProperty]
    private string contactPaymentActivityDisplay = "";

    [ObservableProperty]
    private string contactRoleDisplay = "";

    [ObservableProperty]
    private string contactSalesDefaultDisplay = "";

    [ObservableProperty]
    private string contactPurchaseDefaultDisplay = "";

    [ObservableProperty]
    private string contactLegalNameDisplay = "";

    [ObservableProperty]
    private string contactEmailDisplay = "";

    [ObservableProperty]
    private string contactPhoneDisplay = "";

    [ObservableProperty]
    private string contactWebsiteDisplay = "";

    [ObservableProperty]
    private string contactTaxNumberDisplay = "";

    [ObservableProperty]
    private string contactPaymentTermsDisplay = "";

    [ObservableProperty]
    private string contactCustomerFlagDisplay = "";

    [ObservableProperty]
    private string contactSupplierFlagDisplay = "";

    /// <summary>
    /// Views should bind to the generated ContactReceivablesAmountDisplay property, and code should
    /// set it instead of this field, because writing the field directly skips the change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private string contactReceivablesAmountDisplay = "";

    [ObservableProperty]
    private string contactReceivablesDetail = "";

    [ObservableProperty]
    private string contactPayablesAmountDisplay = "";

    [ObservableProperty]
    private string contactPayablesDetail = "";

    [ObservableProperty]
    private string contactLifetimeRevenueDisplay = "";

    [ObservableProperty]
    private string contactLifetimeRevenueDetail = "";

    [ObservableProperty]
    private string contactLifetimeSpendDisplay = "";

    [ObservableProperty]
    private string contactLifetimeSpendDetail = "";

    /// <summary>
    /// The generated setter raises notifications only when the new string differs from the current
    /// one, so assigning the same health text again causes no refresh.
    /// </summary>
    [ObservableProperty]
    private string contactHealthPrimaryDisplay = "";

    [ObservableProperty]
    private string contactHealthDetailDisplay = "";

    [ObservableProperty]
    private string contactPrimaryPersonNameDisplay = "";

    /// <summary>
    /// Renaming this field also renames the generated ContactPrimaryPersonRoleDisplay property,
    /// which breaks any binding that still uses the old name.
    /// </summary>
    [ObservableProperty]
    private string contactPrimaryPersonRoleDisplay = "";
}
