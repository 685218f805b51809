/*
 * Carries one project's details as an immutable value for display, with dates and amounts already
 * formatted as text.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// As a positional record, two instances compare equal only when every field matches, RawXml
/// included.
/// </summary>
public sealed record ProjectSourceDocumentViewModel(
    string Reference,
    string SourceKey,
    Guid? XeroId,
    int? GardeVoId,
    string ProjectId,
    string Name,
    string CustomerName,
    string Status,
    string Description,
    string StartDateDisplay,
    string EndDateDisplay,
    string ScheduleDisplay,
    int TaskCount,
    int TimeEntryCount,
    decimal TimeEntryMinutes,
    string BillableAmountDisplay,
    string InvoicedAmountDisplay,
    string ProjectValueDisplay,
    string SourceState,
    string LocalState,
    string MappingState,
    string CapabilityState,
    string RawXml);
