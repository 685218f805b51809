/*
 * Builds a readiness report that always says "ready", echoing the caller's mode and stamping it
 * with the runtime's target framework name and the current UTC time.
 */
using System;
using Jalsavo.Contracts.System;

namespace Jalsavo.Application.Readiness;

public sealed class JalsavoReadinessService : IReadinessService
{
    public ReadinessResponse GetReadiness(string mode)
    {
        // Null or blank mode is reported as "unknown". Otherwise it is trimmed.
        var normalizedMode = string.IsNullOrWhiteSpace(mode) ? "unknown" : mode.Trim();

        return new ReadinessResponse
        {
            ApplicationName = "Jalsavo",
            Status = "ready",
            Mode = normalizedMode,
            Framework = AppContext.TargetFrameworkName ?? "unknown",
            CheckedAtUtc = DateTime.UtcNow
        };
    }
}
