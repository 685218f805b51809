/*
 * Stores attachment bytes as files under a storage folder, keeps their metadata in an in-memory
 * dictionary keyed by attachment id, and simulates syncing against a fixed list of remote seeds.
 * Saving writes the file first, then registers a record with status "PendingPush". Pulling walks
 * the seed array from a cursor kept across calls and saves each seed not already known through the
 * same save method, then marks it "Synced". Pushing re-checks each pending record's file against
 * its stored size and SHA-256, then marks it "Synced" or "FailedChecksum". One lock object guards
 * the dictionary and the set of known remote ids, while file I/O runs outside it.
 */
using System.Security.Cryptography;

namespace Jalsavo.Application.Attachments;

public sealed class AttachmentApplicationService
{
    private static readonly Guid DemoInvoiceId = Guid.Parse("77777777-7777-7777-7777-777777777777");
    private static readonly Guid DemoContactId = Guid.Parse("88888888-8888-8888-8888-888888888888");

    /// <summary>
    /// Fixed remote entries replayed by the pull in array order; their remote ids are what the
    /// known-id set is checked against.
    /// </summary>
    private static readonly RemoteAttachmentSeed[] RemoteAttachmentSeeds =
    [
        new("Invoices", DemoInvoiceId, "remote-invoice-terms", "invoice-terms.pdf", "application/pdf", "Remote invoice terms"),
        new("Contacts", DemoContactId, "remote-contact-card", "contact-card.txt", "text/plain", "Remote contact note")
    ];

    private readonly string _storageRoot;
    private readonly object _syncRoot = new();
    private readonly Dictionary<Guid, AttachmentRecord> _attachments = [];
    /// <summary>
    /// Remote ids already present locally, filled by both pull and push; the pull skips any seed
    /// whose id is already here.
    /// </summary>
    private readonly HashSet<string> _knownRemoteAttachmentIds = [];
    /// <summary>
    /// Index of the next seed to pull; it only grows, so once it reaches the array length every
    /// later pull saves nothing and reports Completed.
    /// </summary>
    private int _nextRemotePullIndex;

    public AttachmentApplicationService(string? storageRoot = null)
    {
        _storageRoot = storageRoot ?? Path.Combine(Path.GetTempPath(), "Jalsavo", "Attachments");
        // Ensures the folder exists before the first write; an existing folder is left as it is.
        Directory.CreateDirectory(_storageRoot);
    }

    public async Task<AttachmentRecord> SaveLocalAttachmentAsync(
        Guid organisationId,
        string entityType,
        Guid entityId,
        string fileName,
        string contentType,
        byte[] content,
        CancellationToken cancellationToken = default)
    {
        if (content.Length == 0)
        {
            throw new ArgumentException("Attachment content is required.", nameof(content));
        }

        var attachmentId = Guid.NewGuid();
        var safeFileName = MakeSafeFileName(fileName);
        // The 32-hex-digit attachment id is prefixed to the name, so two uploads both named
        // "terms.pdf" land in separate files.
        var storagePath = Path.Combine(_storageRoot, $"{attachmentId:N}-{safeFileName}");

        // The entity type and content type are validated when the record below is built, which is
        // after this write.
        await File.WriteAllBytesAsync(storagePath, content, cancellationToken);

        var record = new AttachmentRecord(
            attachmentId,
            organisationId,
            NormalizeRequired(entityType, "Entity type is required."),
            entityId,
            safeFileName,
            NormalizeRequired(contentType, "Content type is required."),
            content.Length,
            ComputeSha256(content),
            storagePath,
            "PendingPush",
            null,
            DateTime.UtcNow,
            DateTime.UtcNow);

        // Only the dictionary insert is under the lock; the hashing and the file write above
        // happen outside it.
        lock (_syncRoot)
        {
            _attachments.Add(record.AttachmentId, record);
        }

        return record;
    }

    public Task<IReadOnlyList<AttachmentRecord>> ListAttachmentsAsync(Guid organisationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_syncRoot)
        {
            // ToArray copies the matches inside the lock, so callers can enumerate the result
            // after the lock is released; the newest update comes first.
            return Task.FromResult<IReadOnlyList<AttachmentRecord>>(
                _attachments.Values
                    .Where(attachment => attachment.OrganisationId == organisationId)
                    .OrderByDescending(attachment => attachment.UpdatedAtUtc)
                    .ToArray());
        }
    }

    /// <summary>
    /// maxItems caps how many seeds are saved in this call, and skipped seeds do not count toward
    /// it. With two seeds and maxItems 1, the first call pulls the invoice and returns Interrupted
    /// pointing at "Contacts", and the second call pulls the contact and returns Completed.
    /// </summary>
    public async Task<AttachmentSyncRunRecord> RunFakePullAsync(
        Guid organisationId,
        int maxItems = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.UtcNow;
        var steps = new List<AttachmentSyncStepRecord>();
        var pulled = 0;

        while (pulled < maxItems && _nextRemotePullIndex < RemoteAttachmentSeeds.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var seed = RemoteAttachmentSeeds[_nextRemotePullIndex];
            // The cursor advances before the duplicate check, so a skipped seed is consumed as
            // well.
            _nextRemotePullIndex++;

            lock (_syncRoot)
            {
                if (_knownRemoteAttachmentIds.Contains(seed.RemoteAttachmentId))
                {
                    continue;
                }
            }

            var content = System.Text.Encoding.UTF8.GetBytes(seed.Content);
            // Reusing the save method gives the pulled file the same naming, hashing and
            // validation; the PendingPush record it stores is replaced just below.
            var saved = await SaveLocalAttachmentAsync(
                organisationId,
                seed.EntityType,
                seed.EntityId,
                seed.FileName,
                seed.ContentType,
                content,
                cancellationToken);

            var pulledAttachment = saved with
            {
                SyncStatus = "Synced",
                RemoteAttachmentId = seed.RemoteAttachmentId,
                UpdatedAtUtc = DateTime.UtcNow
            };

            lock (_syncRoot)
            {
                _attachments[pulledAttachment.AttachmentId] = pulledAttachment;
                _knownRemoteAttachmentIds.Add(seed.RemoteAttachmentId);
            }

            steps.Add(new AttachmentSyncStepRecord(
                seed.EntityType,
                seed.EntityId,
                seed.RemoteAttachmentId,
                "Pulled",
                content.Length));

            pulled++;
        }

        // Completion depends on the cursor, not on how many items were pulled in this run.
        var completed = _nextRemotePullIndex >= RemoteAttachmentSeeds.Length;

        // When the run is interrupted, the sixth value is the entity type of the next seed to
        // pull; it is null when the run completes.
        return new AttachmentSyncRunRecord(
            Guid.NewGuid(),
            "Pull",
            completed ? "Completed" : "Interrupted",
            startedAt,
            DateTime.UtcNow,
            completed ? null : RemoteAttachmentSeeds[_nextRemotePullIndex].EntityType,
            steps);
    }

    /// <summary>
    /// Handles only this organisation's PendingPush records, oldest first. It runs synchronously,
    /// and the run status is always "Completed", even when some steps fail the checksum.
    /// </summary>
    public Task<AttachmentSyncRunRecord> RunFakePushAsync(
        Guid organisationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var startedAt = DateTime.UtcNow;
        var steps = new List<AttachmentSyncStepRecord>();
        AttachmentRecord[] pending;

        lock (_syncRoot)
        {
            // The snapshot is taken under the lock, but the checks run outside it, so each record
            // is looked up again under the lock before it is changed.
            pending = _attachments.Values
                .Where(attachment => attachment.OrganisationId == organisationId && attachment.SyncStatus == "PendingPush")
                .OrderBy(attachment => attachment.CreatedAtUtc)
                .ToArray();
        }

        foreach (var attachment in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A missing file, a different length or a different hash all mark the record
            // FailedChecksum, and later pushes skip it because it is no longer PendingPush.
            if (!StoredContentMatchesMetadata(attachment))
            {
                lock (_syncRoot)
                {
                    // Re-reading the record leaves it alone if it was removed or its status
                    // changed after the snapshot.
                    if (_attachments.TryGetValue(attachment.AttachmentId, out var current) && current.SyncStatus == "PendingPush")
                    {
                        _attachments[attachment.AttachmentId] = current with
                        {
                            SyncStatus = "FailedChecksum",
                            UpdatedAtUtc = DateTime.UtcNow
                        };
                    }
                }

                // A failed step carries a "local-" id and a size of 0, because nothing was sent.
                steps.Add(new AttachmentSyncStepRecord(
                    attachment.EntityType,
                    attachment.EntityId,
                    $"local-{attachment.AttachmentId:N}",
                    "FailedChecksum",
                    0));
                continue;
            }

            // The remote id comes from the local id: "remote-" followed by 32 hex digits.
            var remoteAttachmentId = $"remote-{attachment.AttachmentId:N}";
            lock (_syncRoot)
            {
                if (!_attachments.TryGetValue(attachment.AttachmentId, out var current) ||
                    current.SyncStatus != "PendingPush")
                {
                    // A record whose status changed in the meantime is skipped without adding a
                    // step.
                    continue;
                }

                _attachments[attachment.AttachmentId] = current with
                {
                    SyncStatus = "Synced",
                    RemoteAttachmentId = remoteAttachmentId,
                    UpdatedAtUtc = DateTime.UtcNow
                };
                _knownRemoteAttachmentIds.Add(remoteAttachmentId);
            }

            steps.Add(new AttachmentSyncStepRecord(
                attachment.EntityType,
                attachment.EntityId,
                remoteAttachmentId,
                "Pushed",
                attachment.SizeBytes));
        }

        return Task.FromResult(new AttachmentSyncRunRecord(
            Guid.NewGuid(),
            "Push",
            "Completed",
            startedAt,
            DateTime.UtcNow,
            null,
            steps));
    }

    /// <summary>
    /// Throws for null, empty or whitespace-only values, with no parameter name; otherwise returns
    /// the trimmed value.
    /// </summary>
    private static string NormalizeRequired(string value, string message)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(message);
        }

        return value.Trim();
    }

    /// <summary>
    /// Each character the platform disallows in file names becomes an underscore, so "a/b.txt"
    /// becomes "a_b.txt".
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        var normalized = NormalizeRequired(fileName, "File name is required.");
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            normalized = normalized.Replace(invalidCharacter, '_');
        }

        return normalized;
    }

    private static string ComputeSha256(byte[] content)
    {
        // Returns 64 lowercase hex characters, which is the form stored in AttachmentRecord.Sha256
        // and compared ordinally below.
        var hash = SHA256.HashData(content);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool StoredContentMatchesMetadata(AttachmentRecord attachment)
    {
        if (!File.Exists(attachment.StoragePath))
        {
            return false;
        }

        var bytes = File.ReadAllBytes(attachment.StoragePath);
        // The length is compared first; the hash is computed only when the lengths match.
        return bytes.Length == attachment.SizeBytes &&
               string.Equals(ComputeSha256(bytes), attachment.Sha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Content is text that the pull encodes as UTF-8 before saving.
    /// </summary>
    private sealed record RemoteAttachmentSeed(
        string EntityType,
        Guid EntityId,
        string RemoteAttachmentId,
        string FileName,
        string ContentType,
        string Content);
}
