/*
 * Immutable record pairing an as-at date and period bounds with source data.
 */
namespace Jalsavo.Application.Accounting;

public sealed record DashboardProjectionRequest(
    DateTime AsAtDate,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    DashboardProjectionSource Source);
