/*
 * Carries one invoice preview line, each column held as text.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Record equality compares all five strings by value.
/// </summary>
public sealed record InvoiceTemplateDesignerPreviewLineViewModel(
    string Description,
    string Quantity,
    string UnitPrice,
    string Tax,
    string Amount);
