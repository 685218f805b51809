/*
 * Holds one project task's details as preformatted display strings, alongside its source XML and
 * nullable external identifiers.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Record equality compares every positional value, including RawXml, and both identifier
/// parameters may be null independently.
/// </summary>
public sealed record ProjectTaskSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    Guid? XeroId,
    int? GardeVoId,
    string ProjectId,
    string TaskId,
    string ProjectReference,
    string ProjectName,
    string Name,
    string ChargeType,
    string EstimatedMinutesDisplay,
    string LoggedMinutesDisplay,
    string BillableState,
    string BillableAmountDisplay,
    string SourceState,
    string LocalState,
    string MappingState,
    string CapabilityState,
    string RawXml);
