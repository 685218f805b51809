namespace Jalsavo.App.ViewModels;

/// <summary>
/// One capability-badge annotation (for instance, <c>CanBackup</c>).
/// </summary>
/// <param name="Label">Short axis label, e.g. <c>CanBackup</c>.</param>
/// <param name="Detail">Detail text for the badge.</param>
public sealed record InvoiceCapabilityBadgeViewModel(string Label, string Detail);

/// <summary>
/// One row of the capability drill-down.
/// </summary>
/// <param name="Label">Axis label, e.g. <c>CanBackup</c>.</param>
/// <param name="Value">Axis value.</param>
/// <param name="Detail">Detail paragraph explaining the verdict.</param>
/// <param name="Layer">Layer the verdict comes from.</param>
public sealed record InvoiceCapabilitySummaryRowViewModel(
    string Label,
    string Value,
    string Detail,
    string Layer);
