/*
 * Holds the bindable state for a contact editor overlay: address, currency, account, tax, payment
 * and bank fields, role flags, edit mode, editor labels, status messages and activity summary
 * text. CommunityToolkit.Mvvm's source generator turns each annotated field into a public property
 * that raises change notifications, which needs this class to be partial.
 */
using Jalsavo.Application.Reporting;
using Jalsavo.App.Services;
using Jalsavo.Persistence.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generated property drops the underscore and capitalises the name, so this field is bound
    /// as ContactOverlayPhysicalPostcode.
    /// </summary>
    [ObservableProperty] private string _contactOverlayPhysicalPostcode = string.Empty;
    [ObservableProperty] private string _contactOverlayPhysicalCountry = string.Empty;
    [ObservableProperty] private string _contactOverlayDefaultCurrency = string.Empty;
    [ObservableProperty] private string _contactOverlaySalesAccountCode = string.Empty;
    [ObservableProperty] private string _contactOverlayPurchaseAccountCode = string.Empty;
    [ObservableProperty] private string _contactOverlaySalesTaxType = string.Empty;
    [ObservableProperty] private string _contactOverlayPurchaseTaxType = string.Empty;
    [ObservableProperty] private string _contactOverlayPaymentTerms = string.Empty;
    [ObservableProperty] private string _contactOverlayBankReference = string.Empty;
    /// <summary>
    /// The role and archive flags start false until something assigns them.
    /// </summary>
    [ObservableProperty] private bool _contactOverlayIsCustomer;
    [ObservableProperty] private bool _contactOverlayIsSupplier;
    [ObservableProperty] private bool _contactOverlayIsArchived;
    /// <summary>
    /// Starts false, and the editor labels below start with add-contact wording.
    /// </summary>
    [ObservableProperty] private bool _isContactEditMode;
    [ObservableProperty] private string _contactEditorTitle = "Add contact";
    [ObservableProperty] private string _contactEditorSubtitle = "Review the body, then save.";
    [ObservableProperty] private string _contactEditorSaveLabel = "Save as draft";
    /// <summary>
    /// The status messages start empty.
    /// </summary>
    [ObservableProperty] private string _contactReviewStatus = string.Empty;
    [ObservableProperty] private string _contactOverlayStatus = string.Empty;
    [ObservableProperty] private string _contactValidationStatus = string.Empty;
    /// <summary>
    /// The activity figures are strings, so any count or amount must already be formatted for
    /// display when assigned.
    /// </summary>
    [ObservableProperty] private string _contactPrimaryActivityTitle = string.Empty;
    [ObservableProperty] private string _contactPrimaryActivityCount = string.Empty;
    [ObservableProperty] private string _contactPrimaryActivityAmount = string.Empty;
    [ObservableProperty] private string _contactPrimaryActivityAction = string.Empty;
    [ObservableProperty] private string _contactOverdueAmountDisplay = string.Empty;
    [ObservableProperty] private string _contactOverdueAction = string.Empty;
    [ObservableProperty] private string _contactTotalActivityTitle = string.Empty;
    [ObservableProperty] private string _contactTotalActivityAmount = string.Empty;
    [ObservableProperty] private string _contactTotalActivityAction = string.Empty;
    /// <summary>
    /// This is the only summary field with a non-empty default.
    /// </summary>
    [ObservableProperty] private string _contactSourceEvidenceTitle = "Source evidence";
    [ObservableProperty] private string _contactSourceEvidenceDetail = string.Empty;
    [ObservableProperty] private string _contactLocalOverlayDetail = string.Empty;
}
