/*
 * Immutable records hold a verification outcome (a pass flag, a failure code and each named
 * check's status and detail) and captured entity snapshots.
 */
namespace Jalsavo.Import.Qbo;

public sealed record QboAccountingVerificationResult(
    bool Passed,
    string FailureCode,
    IReadOnlyList<QboAccountingCheckResult> Checks);

public sealed record QboAccountingCheckResult(
    string Name,
    string Status,
    string Detail);

/// <summary>
/// One entity's raw JSON as captured, with hash, timestamps and current flag.
/// </summary>
public sealed record QboAccountingStateObject(
    string EntityType,
    string EntityId,
    string RawJson,
    DateTime CapturedAtUtc,
    DateTime? SourceUpdatedAtUtc,
    string PayloadHash,
    bool IsCurrent);
