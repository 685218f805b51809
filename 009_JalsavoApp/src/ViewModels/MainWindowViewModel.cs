using System;
using System.ComponentModel;
using Avalonia.Platform.Storage;
using Jalsavo.App.Integrations.QuickBooks;
using Jalsavo.App.Integrations.Xero;
using Jalsavo.App.Security;
using Jalsavo.App.Services;
using Jalsavo.Application.Abstractions;
using Jalsavo.Application.Audit;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Imports;
using Jalsavo.Application.Inbox;
using Jalsavo.Application.Inbox.Queries;
using Jalsavo.Application.Integrations.Providers;
using Jalsavo.Application.BatchProcessing;
using Jalsavo.Application.Localization;
using Jalsavo.Application.Tax;
using Jalsavo.Application.Purchases;
using Jalsavo.Application.Purchases.Queries;
using Jalsavo.App.Services.Purchases;
using Jalsavo.App.Services.Inbox;
using Jalsavo.App.Services.Configuration;
using Jalsavo.Domain.Common;
using Jalsavo.Domain.Purchases;
using Jalsavo.Persistence.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public partial class NavigationItemViewModel : ObservableObject
{
    /// <summary>
    /// Holds fixed text only; the navigation key is what selection logic matches on, while the
    /// title and description are for display.
    /// </summary>
    public NavigationItemViewModel(string title, string description, string navigationKey)
    {
        Title = title;
        Description = description;
        NavigationKey = navigationKey;
    }

    public string Title { get; }

    public string Description { get; }

    public string NavigationKey { get; }
}

public partial class ReportViewModel : ObservableObject
{
    /// <summary>
    /// An immutable row holding a report summary that was produced earlier.
    /// </summary>
    public ReportViewModel(string title, string description, string generatedSummary)
    {
        Title = title;
        Description = description;
        GeneratedSummary = generatedSummary;
    }

    public string Title { get; }

    public string Description { get; }

    public string GeneratedSummary { get; }
}

public partial class InboxItemListViewModel : ObservableObject
{
    /// <summary>
    /// Copies the DTO into read-only properties; only IsSelected can change after construction, so
    /// a changed inbox item needs a new instance.
    /// </summary>
    public InboxItemListViewModel(InboxItemDto dto)
    {
        Id = dto.Id;
        DocumentPath = dto.DocumentPath;
        DocumentFilename = dto.DocumentFilename;
        CapturedAt = dto.CapturedAt;
        Source = dto.Source;
        Status = dto.Status;
        DetectedIntent = dto.DetectedIntent;
        AiConfidence = dto.AiConfidence;
        DetectedContactName = dto.DetectedContactName;
        DetectedDocumentDate = dto.DetectedDocumentDate;
        DetectedDueDate = dto.DetectedDueDate;
        DetectedReferenceNumber = dto.DetectedReferenceNumber;
        DetectedCurrency = dto.DetectedCurrency;
        SubmittingUserId = dto.SubmittingUserId;
        AssignedAccountantUserId = dto.AssignedAccountantUserId;
        Notes = dto.Notes;
        LinkedTransactionId = dto.LinkedTransactionId;
        LinkedTransactionType = dto.LinkedTransactionType;
        VoidReason = dto.VoidReason;
        IntegrationSyncAttempts = dto.IntegrationSyncAttempts;
        LastFailureMessage = dto.LastFailureMessage;
        IsCashReceipt = dto.IsCashReceipt;
        // Selection state starts cleared on every rebuild from a DTO and is a plain settable
        // property that raises no change notification, so bindings only see a value written before
        // the view reads it.
        IsSelected = false;
        // Falls back to the file name when no contact name was detected, so the list always has a
        // label; an empty detected name is kept as it is and does not fall back.
        DisplayName = dto.DetectedContactName ?? dto.DocumentFilename;
        // Status keeps its raw stored value for logic, and this display form only swaps
        // underscores for spaces, so "needs_review" shows as "needs review".
        StatusDisplayName = FormatStatus(dto.Status);
        Description = $"{dto.Source} - {FormatStatus(dto.Status)}";
    }

    public Guid Id { get; }
    public string DocumentPath { get; }
    public string DocumentFilename { get; }
    public DateTimeOffset CapturedAt { get; }
    public string Source { get; }
    public string Status { get; }
    public string? DetectedIntent { get; }
    public decimal? AiConfidence { get; }
    public string? DetectedContactName { get; }
    public DateTimeOffset? DetectedDocumentDate { get; }
    public DateTimeOffset? DetectedDueDate { get; }
    public string? DetectedReferenceNumber { get; }
    public string? DetectedCurrency { get; }
    public Guid? SubmittingUserId { get; }
    public Guid? AssignedAccountantUserId { get; }
    public string? Notes { get; }
    public Guid? LinkedTransactionId { get; }
    public string? LinkedTransactionType { get; }
    public string? VoidReason { get; }
    public int IntegrationSyncAttempts { get; }
    public string? LastFailureMessage { get; }
    public bool IsCashReceipt { get; }
    public bool IsSelected { get; set; }
    public string DisplayName { get; }
    public string StatusDisplayName { get; }
    public string Description { get; }

    /// <summary>
    /// Replaces every underscore, not just the first, and does nothing else to the text, so casing
    /// stays as stored. A null status would throw here.
    /// </summary>
    private static string FormatStatus(string status) => status.Replace("_", " ");
}

public partial class MainWindowViewModel
{
    /// <summary>
    /// These defaults are what a template shows before the user changes anything: line discounts
    /// shown, tax exclusive, standard density, no draft watermark and no paid stamp.
    /// </summary>
    [ObservableProperty]
    private bool _invoiceTemplateShowLineItemDiscount = true;
    /// <summary>
    /// Tax display mode and layout density are free strings rather than enums, so any consumer has
    /// to match these exact literals.
    /// </summary>
    [ObservableProperty] private string _invoiceTemplateTaxDisplayMode = "exclusive";
    [ObservableProperty] private string _invoiceTemplateLayoutDensity = "standard";
    [ObservableProperty] private string _invoiceTemplateFooterText = "Thank you for your business. Please settle payment within the stated terms.";
    [ObservableProperty] private string _invoiceTemplatePaymentInstructions = "Payment is due on or before the date shown. Use the document reference when making payment.";
    [ObservableProperty] private bool _invoiceTemplateShowDraftWatermark = false;
    [ObservableProperty] private bool _invoiceTemplateShowPaidStamp = false;
    /// <summary>
    /// The visibility flag depends on this message, so setting it raises change notification for
    /// IsInvoiceTemplatePreviewAlertVisible as well, and the alert follows the text without a
    /// separate flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInvoiceTemplatePreviewAlertVisible))]
    private string _invoiceTemplatePreviewAlertMessage = string.Empty;
    /// <summary>
    /// Given no initial value here, so the view model must assign a navigation entry before the
    /// view reads it.
    /// </summary>
    [ObservableProperty]
    private NavigationItemViewModel _selectedNavigationItem;

    [ObservableProperty]
    private ContactSourceDocumentViewModel? _selectedContactSourceDocument;

    [ObservableProperty]
    private bool _isContactDetailModalOpen;

    /// <summary>
    /// The overlay text fields start out null, not empty, until the detail overlay fills them in.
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
