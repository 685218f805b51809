/*
 * Keeps one JSON file per local organisation ID, holding a generated client instance ID and, once
 * saved, the attachment identity. Each public method checks the organisation ID and then holds a
 * single per-instance semaphore while it reads and possibly rewrites that file through the private
 * helpers. The client instance ID is created lazily on the first request and kept afterwards, and
 * saving an attachment is refused if it would change that ID. Writes go to a uniquely named
 * temporary file that is renamed over the target, with Unix permissions narrowed to the owner.
 */
using System.Text.Json;

namespace Jalsavo.Integration.GardeVo;

/// <summary>Stores GardeVo attachment and client instance IDs without storing credentials.</summary>
public sealed class FileGardeVoBridgeAttachmentStore : IGardeVoBridgeAttachmentStore
{
    private readonly string _directory;
    /// <summary>
    /// The lock makes each read-check-write sequence atomic within this instance only; separate
    /// instances or processes using the same directory do not share it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileGardeVoBridgeAttachmentStore(string? directory = null) => _directory = directory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalsavo", "GardeVoBridgeConnections");

    /// <summary>
    /// The lock keeps two concurrent first calls from each generating and writing a different ID
    /// for the same organisation.
    /// </summary>
    public async Task<Guid> GetOrCreateClientInstanceIdAsync(Guid localOrganisationId, CancellationToken cancellationToken)
    {
        ValidateLocalOrganisationId(localOrganisationId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A corrupt file makes this throw InvalidDataException, not return null, so damaged
            // state is never quietly replaced by a fresh ID.
            var state = await ReadStateAsync(localOrganisationId, cancellationToken);
            if (state is not null) return state.ClientInstanceId;
            var clientInstanceId = Guid.NewGuid();
            // The first record has no attachment, so GetAttachmentAsync keeps returning null until
            // SaveAttachmentAsync runs.
            await WriteStateAsync(localOrganisationId, new StoredConnection(clientInstanceId, null), cancellationToken);
            return clientInstanceId;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Null is returned both when no file exists and when the file holds only a client instance ID.
    /// </summary>
    public async Task<GardeVoBridgeAttachmentIdentity?> GetAttachmentAsync(Guid localOrganisationId, CancellationToken cancellationToken)
    {
        ValidateLocalOrganisationId(localOrganisationId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return (await ReadStateAsync(localOrganisationId, cancellationToken))?.Attachment;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAttachmentAsync(GardeVoBridgeAttachmentIdentity identity, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ValidateLocalOrganisationId(identity.LocalOrganisationId);
        if (identity.JalsavoClientInstanceId == Guid.Empty || identity.AttachmentId == Guid.Empty)
            throw new ArgumentException("A GardeVo attachment and Jalsavo client instance are required.", nameof(identity));

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // With no stored state, the identity's client instance ID becomes the stored one;
            // otherwise the two must match.
            var current = await ReadStateAsync(identity.LocalOrganisationId, cancellationToken);
            if (current is not null && current.ClientInstanceId != identity.JalsavoClientInstanceId)
                throw new InvalidOperationException("The GardeVo attachment uses a different Jalsavo client instance.");
            // The whole record is rewritten, replacing any earlier attachment.
            await WriteStateAsync(identity.LocalOrganisationId, new StoredConnection(identity.JalsavoClientInstanceId, identity), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StoredConnection?> ReadStateAsync(Guid localOrganisationId, CancellationToken cancellationToken)
    {
        var path = StatePath(localOrganisationId);
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        var state = await JsonSerializer.DeserializeAsync<StoredConnection>(stream, cancellationToken: cancellationToken);
        // A JSON null or an empty client instance ID is treated as corruption.
        return state is not null && state.ClientInstanceId != Guid.Empty
            ? state
            : throw new InvalidDataException("The stored GardeVo connection identity is invalid.");
    }

    private async Task WriteStateAsync(Guid localOrganisationId, StoredConnection state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        Restrict(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = StatePath(localOrganisationId);
        // The random suffix gives each write its own temporary name, and CreateNew fails rather
        // than reuse an existing file.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await JsonSerializer.SerializeAsync(stream, state, cancellationToken: cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // Narrowing before the rename means the file appears at the final path already
            // owner-only; the mode is applied again afterwards.
            Restrict(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Overwrite replaces any existing state in a single rename, so readers see either the
            // old or the new file.
            File.Move(temporaryPath, path, true);
            Restrict(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    private static void Restrict(string path, UnixFileMode mode)
    {
        // Windows is skipped, and failures to set the mode are swallowed so the write itself still
        // succeeds.
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(path, mode); }
        catch (PlatformNotSupportedException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens.
    /// </summary>
    private string StatePath(Guid localOrganisationId) =>
        Path.Combine(_directory, $"{localOrganisationId:N}.json");

    private static void ValidateLocalOrganisationId(Guid localOrganisationId)
    {
        if (localOrganisationId == Guid.Empty)
            throw new ArgumentException("A local Jalsavo organisation ID is required.", nameof(localOrganisationId));
    }

    private sealed record StoredConnection(Guid ClientInstanceId, GardeVoBridgeAttachmentIdentity? Attachment);
}
