/*
 * Immutable row of sixteen string fields, with amounts held as text rather than numbers.
 */
namespace Jalsavo.Application.Payroll;

/// <summary>
/// Positional record, so two rows compare equal only when all sixteen values match.
/// </summary>
public sealed record PayrollProjectionRow(
    string Reference,
    string Name,
    string Type,
    string Amount,
    string Status,
    string Tone,
    string SourceStatus,
    string LocalOperationalStatus,
    string SentState,
    string PaymentState,
    string AmountPaid,
    string AmountDue,
    string DueState,
    string RemoteSyncStatus,
    string CapabilityState,
    string DisplayReference);
