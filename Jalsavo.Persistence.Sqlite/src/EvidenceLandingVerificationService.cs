/*
 * Verifies a landed datapack by running a fixed list of named checks and folding them into one
 * pass/fail result with counts and a JSON detail record. VerifyDatapack runs the manifest hash,
 * snapshot presence and journal balance checks, then adds three checks recorded as NotApplicable.
 * Statuses are plain strings: "Pass", "Fail" and "NotApplicable". Only "Fail" makes the whole
 * result fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalsavo.Import.GardeVo;

namespace Jalsavo.Persistence.Sqlite;

public sealed class EvidenceLandingVerificationService
{
    public EvidenceLandingVerificationResult VerifyDatapack(JalsavoDatapackReadResult datapack)
    {
        ArgumentNullException.ThrowIfNull(datapack);

        // List order matters: it decides which failure is reported and the order of checks in the
        // detail JSON.
        var checks = new List<EvidenceLandingCheckResult>
        {
            CheckManifest(datapack),
            CheckSnapshotPresence(datapack),
            CheckJournalBalance(datapack),
            new("snapshotMovement", "NotApplicable", "Requires a prior accepted attestation with comparable account balances."),
            new("subledgerControl", "NotApplicable", "Deferred until AR/AP/tax control reports are persisted as landed evidence."),
            new("bankLedgerContinuity", "NotApplicable", "Deferred until landed bank statement balances are available.")
        };

        // If both the manifest and journal checks fail, the manifest check comes first, so
        // FailureCode is "manifestHash".
        var firstFailure = checks.FirstOrDefault(check => check.Status == "Fail");
        var snapshotCount = datapack.Snapshots.Count;
        // Sums source snapshots across all snapshots. For example, two snapshots holding 3 and 4
        // give 7, and an empty pack gives 0.
        var sourceRecordCount = datapack.Snapshots.Sum(snapshot => snapshot.BackupSetImport.SourceSnapshots.Count);
        var detailJson = JsonSerializer.Serialize(new
        {
            datapack.PackageName,
            datapack.ManifestChecksumSha256,
            SnapshotCount = datapack.Snapshots.Count,
            SourceRecordCount = sourceRecordCount,
            Checks = checks
        });

        return new EvidenceLandingVerificationResult(
            firstFailure is null,
            firstFailure?.Name,
            snapshotCount,
            sourceRecordCount,
            detailJson);
    }

    private static EvidenceLandingCheckResult CheckManifest(JalsavoDatapackReadResult datapack)
    {
        var manifestBytes = Encoding.UTF8.GetBytes(datapack.ManifestJson);
        var computedHash = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        // Hashes the UTF-8 bytes of the manifest string as held, so any whitespace or re-encoding
        // change fails. The computed hex is lowercase, but the comparison ignores case, so a
        // stored uppercase checksum still matches.
        var matches = string.Equals(computedHash, datapack.ManifestChecksumSha256, StringComparison.OrdinalIgnoreCase);
        return matches
            ? new EvidenceLandingCheckResult("manifestHash", "Pass", "Manifest checksum matches manifest JSON.")
            : new EvidenceLandingCheckResult("manifestHash", "Fail", "Manifest checksum does not match manifest JSON.");
    }

    private static EvidenceLandingCheckResult CheckSnapshotPresence(JalsavoDatapackReadResult datapack)
    {
        if (datapack.Snapshots.Count > 0)
        {
            return new EvidenceLandingCheckResult(
                "snapshotPresence",
                "Pass",
                $"{datapack.Snapshots.Count:N0} snapshot(s) present.");
        }

        // An empty pack is NotApplicable only when ExportMode is exactly "IncrementalNoChanges",
        // compared case-sensitively. Since that status is not "Fail", such a pack can still pass
        // overall.
        return string.Equals(
            datapack.ExportMode,
            "IncrementalNoChanges",
            StringComparison.Ordinal)
            ? new EvidenceLandingCheckResult(
                "snapshotPresence",
                "NotApplicable",
                "GardeVo confirmed that the incremental window contains no changes.")
            : new EvidenceLandingCheckResult("snapshotPresence", "Fail", "Datapack contains no snapshots.");
    }

    private static EvidenceLandingCheckResult CheckJournalBalance(JalsavoDatapackReadResult datapack)
    {
        // Flattens journals across all snapshots and keeps each one's library id, so a failure
        // names the snapshot it came from.
        var unbalanced = datapack.Snapshots
            .SelectMany(snapshot => snapshot.BackupSetImport.Journals.Select(journal => new
            {
                snapshot.BackupLibraryId,
                journal.JournalNumber,
                journal.IsBalanced
            }))
            .Where(journal => !journal.IsBalanced)
            .ToArray();

        // With no snapshots, nothing is unbalanced and the check passes. The detail names at most
        // the first five unbalanced journals, as "libraryId/journalNumber".
        return unbalanced.Length == 0
            ? new EvidenceLandingCheckResult("journalBalance", "Pass", "Every landed journal balances.")
            : new EvidenceLandingCheckResult(
                "journalBalance",
                "Fail",
                "Unbalanced journal evidence: " +
                string.Join(", ", unbalanced.Take(5).Select(journal => $"{journal.BackupLibraryId}/{journal.JournalNumber}")) +
                ".");
    }
}

/// <summary>
/// Passed is true exactly when FailureCode is null.
/// </summary>
public sealed record EvidenceLandingVerificationResult(
    bool Passed,
    string? FailureCode,
    int SnapshotCount,
    int SourceRecordCount,
    string DetailJson);

public sealed record EvidenceLandingCheckResult(string Name, string Status, string Detail);
