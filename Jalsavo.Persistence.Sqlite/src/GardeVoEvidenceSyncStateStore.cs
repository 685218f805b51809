/*
 * Persists GardeVo evidence sync runs and each local organisation's accepted cursor in the
 * encrypted SQLite company file. BeginRunAsync inserts a run as Running, and it leaves that state
 * through at most one completion, fail or cancel update, since each update matches only Status =
 * 'Running'. CompleteRunAndAdvanceCursorAsync checks that the stored cursor still equals the run's
 * start cursor, then completes the run and upserts the cursor in one transaction.
 * CompleteRunAfterVerifiedCursorAdvanceAsync instead requires the cursor to already equal the
 * candidate and only completes the run. Every method opens its own connection, runs synchronously
 * and returns an already-completed task.
 */
using System.Globalization;
using Jalsavo.Application.Sync;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed class GardeVoEvidenceSyncStateStore : IGardeVoEvidenceSyncStateStore
{
    private readonly string _databasePath;

    public GardeVoEvidenceSyncStateStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = databasePath;
        // OpenExisting runs once here, before any method opens a connection to this path; the
        // returned object is not kept.
        new LocalCompanyFileDatabase(databasePath).OpenExisting();
    }

    public Task<GardeVoEvidenceSyncState?> GetStateAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only on entry; the query itself is not cancellable.
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = """
            select LocalOrganisationId, AcceptedCursor, LastSuccessfulRunId, UpdatedAtUtc
            from GardeVoEvidenceSyncState
            where LocalOrganisationId = $organisation;
            """;
        command.Parameters.AddWithValue("$organisation", localOrganisationId);
        using var reader = command.ExecuteReader();
        // With no state row yet for the organisation the result is null, which callers can treat
        // as having no accepted cursor.
        return Task.FromResult(reader.Read() ? ReadState(reader) : null);
    }

    public Task<GardeVoEvidenceSyncRun> BeginRunAsync(
        Guid localOrganisationId,
        Guid attachmentId,
        string mode,
        string? startCursor,
        DateTime startedAtUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty Guid for either id is rejected before any database work, so a run row never
        // carries an empty organisation or attachment.
        if (localOrganisationId == Guid.Empty || attachmentId == Guid.Empty)
        {
            throw new ArgumentException("A local organisation and GardeVo attachment are required.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(mode);
        // The run is built in memory first, so the returned object carries the same generated
        // RunId and normalised start time that are written below.
        var run = new GardeVoEvidenceSyncRun(
            Guid.NewGuid(),
            localOrganisationId,
            attachmentId,
            mode,
            startCursor,
            CandidateEndCursor: null,
            ExportJobId: null,
            DatapackImportId: null,
            GardeVoEvidenceSyncRunStatus.Running,
            ErrorCode: null,
            ErrorMessage: null,
            NormalizeUtc(startedAtUtc),
            CompletedAtUtc: null);

        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = """
            insert into GardeVoEvidenceSyncRun (
                RunId, LocalOrganisationId, AttachmentId, Mode, StartCursor,
                CandidateEndCursor, ExportJobId, DatapackImportId, Status,
                ErrorCode, ErrorMessage, StartedAtUtc, CompletedAtUtc)
            values (
                $run, $organisation, $attachment, $mode, $start,
                null, null, null, $status,
                null, null, $started, null);
            """;
        command.Parameters.AddWithValue("$run", run.RunId);
        command.Parameters.AddWithValue("$organisation", run.LocalOrganisationId);
        command.Parameters.AddWithValue("$attachment", run.AttachmentId);
        command.Parameters.AddWithValue("$mode", run.Mode);
        // A null start cursor, as on a first sync, is stored as SQL NULL rather than an empty
        // string.
        command.Parameters.AddWithValue("$start", run.StartCursor ?? (object)DBNull.Value);
        // Status is stored as the enum name, which ReadRun parses back and which the 'Running'
        // literals in the update statements must match.
        command.Parameters.AddWithValue("$status", run.Status.ToString());
        command.Parameters.AddWithValue("$started", Format(run.StartedAtUtc));
        command.ExecuteNonQuery();
        return Task.FromResult(run);
    }

    public Task CompleteRunAndAdvanceCursorAsync(
        Guid runId,
        Guid localOrganisationId,
        string? expectedStartCursor,
        string candidateEndCursor,
        Guid exportJobId,
        Guid datapackImportId,
        DateTime completedAtUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateEndCursor);

        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var transaction = connection.BeginTransaction();
        // Read inside the transaction, so the cursor check and the writes below see the same
        // state.
        var currentCursor = ReadAcceptedCursor(connection, transaction, localOrganisationId);
        // This check guards against another run advancing the cursor meanwhile. Null equals null
        // here, so a first run with no start cursor and no state row passes. A run started at
        // cursor "A" fails if another run has since stored "B".
        if (!string.Equals(currentCursor, expectedStartCursor, StringComparison.Ordinal))
        {
            // Throwing before Commit leaves the transaction uncommitted, and disposing it rolls
            // back, so neither the run nor the cursor changes.
            throw new InvalidOperationException(
                "The accepted GardeVo evidence cursor changed while this sync run was in progress.");
        }

        var normalizedCompletedAt = NormalizeUtc(completedAtUtc);
        using (var runCommand = connection.CreateCommand())
        {
            runCommand.Transaction = transaction;
            runCommand.CommandText = """
                update GardeVoEvidenceSyncRun
                set CandidateEndCursor = $candidate,
                    ExportJobId = $job,
                    DatapackImportId = $import,
                    Status = $status,
                    ErrorCode = null,
                    ErrorMessage = null,
                    CompletedAtUtc = $completed
                where RunId = $run
                  and LocalOrganisationId = $organisation
                  and Status = 'Running';
                """;
            runCommand.Parameters.AddWithValue("$candidate", candidateEndCursor);
            runCommand.Parameters.AddWithValue("$job", exportJobId);
            runCommand.Parameters.AddWithValue("$import", datapackImportId);
            runCommand.Parameters.AddWithValue(
                "$status",
                GardeVoEvidenceSyncRunStatus.Completed.ToString());
            runCommand.Parameters.AddWithValue("$completed", Format(normalizedCompletedAt));
            runCommand.Parameters.AddWithValue("$run", runId);
            runCommand.Parameters.AddWithValue("$organisation", localOrganisationId);
            // Zero rows means the run id is unknown, belongs to another organisation, or already
            // failed, cancelled or completed. The exception drops the transaction, so the cursor
            // is not advanced for such a run.
            if (runCommand.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(
                    "The GardeVo evidence sync run is no longer running.");
            }
        }

        using (var stateCommand = connection.CreateCommand())
        {
            stateCommand.Transaction = transaction;
            // This upsert creates the organisation's state row on its first successful run and
            // overwrites cursor, run id and time on later ones.
            stateCommand.CommandText = """
                insert into GardeVoEvidenceSyncState (
                    LocalOrganisationId, AcceptedCursor, LastSuccessfulRunId, UpdatedAtUtc)
                values ($organisation, $cursor, $run, $updated)
                on conflict(LocalOrganisationId) do update set
                    AcceptedCursor = excluded.AcceptedCursor,
                    LastSuccessfulRunId = excluded.LastSuccessfulRunId,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            stateCommand.Parameters.AddWithValue("$organisation", localOrganisationId);
            stateCommand.Parameters.AddWithValue("$cursor", candidateEndCursor);
            stateCommand.Parameters.AddWithValue("$run", runId);
            stateCommand.Parameters.AddWithValue("$updated", Format(normalizedCompletedAt));
            stateCommand.ExecuteNonQuery();
        }

        // The run update and the cursor upsert commit together, so a completed run and its
        // accepted cursor never disagree.
        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task CompleteRunAfterVerifiedCursorAdvanceAsync(
        Guid runId,
        Guid localOrganisationId,
        string candidateEndCursor,
        Guid exportJobId,
        Guid datapackImportId,
        DateTime completedAtUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateEndCursor);

        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var transaction = connection.BeginTransaction();
        var currentCursor = ReadAcceptedCursor(
            connection,
            transaction,
            localOrganisationId);
        // This succeeds only when the accepted cursor has already been set to this candidate. If
        // it still holds the start cursor or any other value, the method throws and the run stays
        // Running.
        if (!string.Equals(currentCursor, candidateEndCursor, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The QBO accounting gate did not accept the expected GardeVo evidence cursor.");
        }

        // Unlike CompleteRunAndAdvanceCursorAsync, the state row is not written here; only the run
        // is marked Completed.
        using var runCommand = connection.CreateCommand();
        runCommand.Transaction = transaction;
        runCommand.CommandText = """
            update GardeVoEvidenceSyncRun
            set CandidateEndCursor = $candidate,
                ExportJobId = $job,
                DatapackImportId = $import,
                Status = $status,
                ErrorCode = null,
                ErrorMessage = null,
                CompletedAtUtc = $completed
            where RunId = $run
              and LocalOrganisationId = $organisation
              and Status = 'Running';
            """;
        runCommand.Parameters.AddWithValue("$candidate", candidateEndCursor);
        runCommand.Parameters.AddWithValue("$job", exportJobId);
        runCommand.Parameters.AddWithValue("$import", datapackImportId);
        runCommand.Parameters.AddWithValue(
            "$status",
            GardeVoEvidenceSyncRunStatus.Completed.ToString());
        runCommand.Parameters.AddWithValue(
            "$completed",
            Format(NormalizeUtc(completedAtUtc)));
        runCommand.Parameters.AddWithValue("$run", runId);
        runCommand.Parameters.AddWithValue("$organisation", localOrganisationId);
        if (runCommand.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException(
                "The GardeVo evidence sync run is no longer running.");
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task FailRunAsync(
        Guid runId,
        string errorCode,
        string errorMessage,
        DateTime failedAtUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);

        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var command = connection.CreateCommand();
        // The update is not scoped by organisation. It matches only a running run, and the
        // affected row count is not checked, so failing an unknown or already finished run does
        // nothing and raises no error.
        command.CommandText = """
            update GardeVoEvidenceSyncRun
            set Status = $status,
                ErrorCode = $code,
                ErrorMessage = $message,
                CompletedAtUtc = $completed
            where RunId = $run
              and Status = 'Running';
            """;
        command.Parameters.AddWithValue("$status", GardeVoEvidenceSyncRunStatus.Failed.ToString());
        command.Parameters.AddWithValue("$code", errorCode);
        command.Parameters.AddWithValue("$message", errorMessage);
        command.Parameters.AddWithValue("$completed", Format(NormalizeUtc(failedAtUtc)));
        command.Parameters.AddWithValue("$run", runId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task CancelRunAsync(
        Guid runId,
        DateTime cancelledAtUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var command = connection.CreateCommand();
        // Like FailRunAsync, this is a silent no-op unless the run is still Running. The error
        // code and message are fixed text, not caller input.
        command.CommandText = """
            update GardeVoEvidenceSyncRun
            set Status = $status,
                ErrorCode = 'Cancelled',
                ErrorMessage = 'The GardeVo evidence sync was cancelled.',
                CompletedAtUtc = $completed
            where RunId = $run
              and Status = 'Running';
            """;
        command.Parameters.AddWithValue(
            "$status",
            GardeVoEvidenceSyncRunStatus.Cancelled.ToString());
        command.Parameters.AddWithValue("$completed", Format(NormalizeUtc(cancelledAtUtc)));
        command.Parameters.AddWithValue("$run", runId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GardeVoEvidenceSyncRun>> ListRunsAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = EncryptedSqliteConnectionFactory.Open(_databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = """
            select RunId, LocalOrganisationId, AttachmentId, Mode, StartCursor,
                   CandidateEndCursor, ExportJobId, DatapackImportId, Status,
                   ErrorCode, ErrorMessage, StartedAtUtc, CompletedAtUtc
            from GardeVoEvidenceSyncRun
            where LocalOrganisationId = $organisation
            order by StartedAtUtc desc;
            """;
        command.Parameters.AddWithValue("$organisation", localOrganisationId);
        using var reader = command.ExecuteReader();
        var runs = new List<GardeVoEvidenceSyncRun>();
        while (reader.Read())
        {
            runs.Add(ReadRun(reader));
        }

        return Task.FromResult<IReadOnlyList<GardeVoEvidenceSyncRun>>(runs);
    }

    private static string? ReadAcceptedCursor(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid localOrganisationId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            select AcceptedCursor from GardeVoEvidenceSyncState
            where LocalOrganisationId = $organisation;
            """;
        command.Parameters.AddWithValue("$organisation", localOrganisationId);
        // ExecuteScalar gives null when there is no row and DBNull when the column is NULL; `as
        // string` maps both to null, so the two cases compare the same.
        return command.ExecuteScalar() as string;
    }

    private static GardeVoEvidenceSyncState ReadState(SqliteDataReader reader)
    {
        // Guid and date columns are read as text and parsed, matching how the writes above format
        // them.
        return new GardeVoEvidenceSyncState(
            Guid.Parse(reader.GetString(0)),
            reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
            ParseDate(reader.GetString(3)));
    }

    private static GardeVoEvidenceSyncRun ReadRun(SqliteDataReader reader)
    {
        return new GardeVoEvidenceSyncRun(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(1)),
            Guid.Parse(reader.GetString(2)),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6)),
            reader.IsDBNull(7) ? null : Guid.Parse(reader.GetString(7)),
            Enum.Parse<GardeVoEvidenceSyncRunStatus>(reader.GetString(8)),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            ParseDate(reader.GetString(11)),
            reader.IsDBNull(12) ? null : ParseDate(reader.GetString(12)));
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // Local and Unspecified values are both converted with ToUniversalTime, so an Unspecified
        // 10:00 on a UTC+2 machine is stored as 08:00 UTC.
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }

    private static string Format(DateTime value)
    {
        // The round-trip "O" format of a UTC value ends in Z and keeps all seven fractional
        // digits.
        return value.ToString("O", CultureInfo.InvariantCulture);
    }

    private static DateTime ParseDate(string value)
    {
        // RoundtripKind keeps the Z, so parsed values come back with Kind Utc rather than
        // converted to local time.
        return DateTime.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
    }
}
