/*
 * Immutable records carry preformatted text for an invoice render preview, with lines in an
 * observable collection so bound views see added or removed lines.
 */
namespace Jalsavo.App.ViewModels;

public sealed record InvoiceRenderPreviewViewModel(
    string InvoiceNumber,
    string CustomerName,
    string IssueDate,
    string DueDate,
    string Watermark,
    string TemplateName,
    string TemplateId,
    int TemplateVersion,
    string Channel,
    int PageCount,
    string ChecksumSha256,
    string Total,
    string AmountDue,
    System.Collections.ObjectModel.ObservableCollection<InvoiceRenderPreviewLineViewModel> Lines)
{
    /// <summary>
    /// Combines name, id and version, e.g. "Standard (T1) v3".
    /// </summary>
    public string TemplateVersionText => $"{TemplateName} ({TemplateId}) v{TemplateVersion}";

    /// <summary>
    /// Shows at most the first 12 characters; shorter values are returned whole, avoiding an
    /// out-of-range slice.
    /// </summary>
    public string ChecksumText => ChecksumSha256.Length <= 12 ? ChecksumSha256 : ChecksumSha256[..12];
}

public sealed record InvoiceRenderPreviewLineViewModel(
    string Description,
    string Account,
    string Quantity,
    string Amount);
