/*
 * Reply to a readiness check: application name, status, mode, framework and the time of the check.
 */
namespace Jalsavo.Contracts.System;

public sealed record ReadinessResponse
{
    public required string ApplicationName { get; init; }

    public required string Status { get; init; }

    public required string Mode { get; init; }

    public required string Framework { get; init; }

    public required DateTime CheckedAtUtc { get; init; }
}
