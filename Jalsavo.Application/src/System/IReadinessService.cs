/*
 * Returns the system readiness response for a given mode string.
 */
namespace Jalsavo.Application.Readiness;

public interface IReadinessService
{
    Jalsavo.Contracts.System.ReadinessResponse GetReadiness(string mode);
}
