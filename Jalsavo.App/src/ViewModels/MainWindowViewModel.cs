/*
 * Holds the bindable state for the main window's invoice template settings, navigation selection
 * and a contact detail overlay. Each private field marked ObservableProperty gets a generated
 * public property that raises change notifications when it is set, so bound views refresh.
 */
using System;
using System.ComponentModel;
using Avalonia.Platform.Storage;
using Jalsavo.App.Services;
using Jalsavo.Application.Contacts;
using Jalsavo.Persistence.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Template defaults: line-item discount shown, draft watermark and paid stamp hidden. The mode
    /// strings take any text, because nothing here checks their values.
    /// </summary>
    [ObservableProperty]
    private bool _invoiceTemplateShowLineItemDiscount = true;
    [ObservableProperty] private string _invoiceTemplateTaxDisplayMode = "exclusive";
    [ObservableProperty] private string _invoiceTemplateLayoutDensity = "standard";
    [ObservableProperty] private string _invoiceTemplateFooterText = "Thank you for your business. Please settle payment within the stated terms.";
    [ObservableProperty] private string _invoiceTemplatePaymentInstructions = "Payment is due on or before the date shown. Use the document reference when making payment.";
    [ObservableProperty] private bool _invoiceTemplateShowDraftWatermark = false;
    [ObservableProperty] private bool _invoiceTemplateShowPaidStamp = false;
    /// <summary>
    /// Setting the alert message also raises a change for IsInvoiceTemplatePreviewAlertVisible, so
    /// bindings on that property re-read it each time the message changes. It starts empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInvoiceTemplatePreviewAlertVisible))]
    private string _invoiceTemplatePreviewAlertMessage = string.Empty;
    /// <summary>
    /// There is no initializer, so this field starts null despite its non-nullable type until
    /// something assigns it.
    /// </summary>
    [ObservableProperty]
    private NavigationItemViewModel _selectedNavigationItem;

    [ObservableProperty]
    private ContactSourceDocumentViewModel? _selectedContactSourceDocument;

    /// <summary>
    /// Starts false, so the contact detail overlay is closed at first.
    /// </summary>
    [ObservableProperty]
    private bool _isContactDetailModalOpen;

    /// <summary>
    /// The note and overlay strings from here down have no initializer, so each starts null rather
    /// than empty.
    /// </summary>
    [ObservableProperty]
    private string _contactNoteText;

    [ObservableProperty]
    private string _contactOverlayDisplayName;

    [ObservableProperty]
    private string _contactOverlayLegalName;

    [ObservableProperty]
    private string _contactOverlayAccountNumber;

    [ObservableProperty]
    private string _contactOverlayEmail;

    [ObservableProperty]
    private string _contactOverlayWebsite;

    [ObservableProperty]
    private string _contactOverlayPhone;

    [ObservableProperty]
    private string _contactOverlayMobile;

    [ObservableProperty]
    private string _contactOverlayFax;

    [ObservableProperty]
    private string _contactOverlayDirectDial;

    [ObservableProperty]
    private string _contactOverlayTaxNumber;

    [ObservableProperty]
    private string _contactOverlayPostalAddress;

    [ObservableProperty]
    private string _contactOverlayPostalCity;

    [ObservableProperty]
    private string _contactOverlayPostalRegion;

    [ObservableProperty]
    private string _contactOverlayPostalPostcode;

    [ObservableProperty]
    private string _contactOverlayPostalCountry;

    [ObservableProperty]
    private string _contactOverlayPhysicalAddress;

    [ObservableProperty]
    private string _contactOverlayPhysicalCity;

    [ObservableProperty]
    private string _contactOverlayPhysicalRegion;
}
