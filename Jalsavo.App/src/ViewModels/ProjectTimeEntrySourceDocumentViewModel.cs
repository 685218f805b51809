/*
 * Carries one time entry as an immutable positional record, mostly ready-to-show strings plus a
 * raw XML string.
 */
using System;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// As a record, two instances are equal when every property matches. Both ids are nullable, so
/// either may be absent. DurationMinutes stays a number next to its display text.
/// </summary>
public sealed record ProjectTimeEntrySourceDocumentViewModel(
    string Reference,
    string SourceKey,
    Guid? XeroId,
    int? GardeVoId,
    string ProjectId,
    string TaskId,
    string ProjectReference,
    string TaskReference,
    string ProjectName,
    string TaskName,
    string PersonName,
    string DateDisplay,
    string Description,
    decimal DurationMinutes,
    string DurationDisplay,
    string BillableState,
    string AmountDisplay,
    string InvoiceLinkDisplay,
    string SourceState,
    string LocalState,
    string MappingState,
    string CapabilityState,
    string RawXml);
