/*
 * Positional record pairing a reference string with a nullable acceptance timestamp.
 */
namespace Jalsavo.Application.Reporting;

public sealed record ReportEvidenceFrontier(
    string Reference,
    DateTime? AcceptedAtUtc);
