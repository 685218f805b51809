/*
 * Record types carry a rendered invoice's bytes and file-type details in, and report the save or
 * open outcome back.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Bytes holds the rendered file content; the other members describe its name and file type.
/// </summary>
public sealed record RenderedInvoiceFileRequest(
    string InvoiceNumber,
    string SuggestedFileName,
    string Extension,
    string FileTypeName,
    IReadOnlyList<string> Patterns,
    IReadOnlyList<string> MimeTypes,
    IReadOnlyList<string> AppleUniformTypeIdentifiers,
    byte[] Bytes);

/// <summary>
/// Cancelled defaults to false, so it can be omitted when constructing a result.
/// </summary>
public sealed record RenderedInvoiceFileResult(bool Saved, bool Opened, string DisplayPath, string Message, bool Cancelled = false);
