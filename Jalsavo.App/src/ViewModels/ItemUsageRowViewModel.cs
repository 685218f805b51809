/*
 * An immutable row of preformatted text for one document line that used an item, with its source
 * reference.
 */
namespace Jalsavo.App.ViewModels;

public sealed record ItemUsageRowViewModel(
    string Date,
    string Type,
    string Number,
    string CustomerOrSupplier,
    string Description,
    string Quantity,
    string UnitPrice,
    string Amount,
    string SourceState,
    string CapabilityState,
    string DocumentType,
    string SourceReference);
