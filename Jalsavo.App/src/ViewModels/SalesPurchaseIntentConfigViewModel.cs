/*
 * Immutable bundle of text settings, such as titles, labels, defaults, reference prefix and
 * direction, with no behaviour of its own.
 */
namespace Jalsavo.App.ViewModels;

public sealed record SalesPurchaseIntentConfigViewModel(
    string Title,
    string Subtitle,
    string WorkspaceKey,
    string PartyLabel,
    string RowType,
    string ReferencePrefix,
    string DefaultParty,
    string Direction,
    string DefaultNote,
    string ActivityCategory);
