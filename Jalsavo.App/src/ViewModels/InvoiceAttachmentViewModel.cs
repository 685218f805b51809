/*
 * An immutable display row describing one invoice attachment and its states as text.
 */
namespace Jalsavo.App.ViewModels;

public sealed record InvoiceAttachmentViewModel(
    string FileName,
    string Description,
    string State,
    string CapabilityState);
