namespace Jalsavo.App.ViewModels;

/// <summary>
/// Read-only display model for project header info.
/// </summary>
public sealed record ProjectDetailOverlayViewModel(
	string Name,
	string CustomerName,
	string Status,
	string StartDate,
	string DueDate,
	string ProjectValue,
	string InvoicedAmount,
	string Manager,
	string ModifiedAt);

/// <summary>
/// Read-only display model for a project task row.
/// </summary>
public sealed record ProjectTaskOverlayViewModel(
	string LocalEntityId,
	string TaskId,
	string Name,
	string ChargeType,
	decimal EstimatedMinutes,
	string AmountDisplay,
	string ModifiedAt);

/// <summary>
/// Read-only display model for a project time entry row.
/// </summary>
public sealed record ProjectTimeEntryOverlayViewModel(
	string LocalEntityId,
	string TaskId,
	string TaskReference,
	string TaskName,
	string PersonName,
	string DateDisplay,
	string Description,
	decimal DurationMinutes,
	string AmountDisplay,
	string ModifiedAt);

/// <summary>
/// Read-only display model for a project expense row.
/// </summary>
public sealed record ProjectExpenseOverlayViewModel(
	string LocalEntityId,
	string Description,
	string DateDisplay,
	string Supplier,
	string AmountDisplay,
	string ModifiedAt);
