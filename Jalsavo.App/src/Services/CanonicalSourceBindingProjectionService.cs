/*
 * Combines a company file's persisted source facts with the caller's stored attachment, sync state
 * and sign-in flag into one display record of binding, authentication, evidence and checkpoint
 * status. When the file exists it is opened once to read the accepted QBO identity (QBO dialect
 * only) and the accepted evidence attachment id. When the file is absent, both stay null and only
 * the caller's inputs count.
 */
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

/// <summary>
/// Derives the guided source-connection state from a company file's current
/// durable facts. Provider clients may refresh external facts in memory, but
/// New Sync presentation must not infer company-file state from those clients.
/// </summary>
public sealed class CanonicalSourceBindingProjectionService
{
    public CanonicalSourceBindingProjection Build(
        string companyFilePath,
        string sourceDialect,
        GardeVoBridgeAttachmentIdentity? storedAttachment,
        GardeVoEvidenceSyncState? syncState,
        bool isAuthenticated)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDialect);

        // The ordinal comparison means only an exact match with the QBO constant selects QBO, and
        // every other dialect gets the Xero display name.
        var qboSourceDialect = string.Equals(
            sourceDialect,
            SourceDialectCore.Qbo,
            StringComparison.Ordinal);
        QboAcceptedSourceIdentity? qboSourceIdentity = null;
        Guid? acceptedEvidenceAttachmentId = null;
        if (File.Exists(companyFilePath))
        {
            using var database = new LocalCompanyFileDatabase(companyFilePath);
            database.OpenExisting();
            qboSourceIdentity = qboSourceDialect
                ? database.GetAcceptedQboSourceIdentity()
                : null;
            // With no sync state, the lookup is keyed by Guid.Empty.
            acceptedEvidenceAttachmentId = database.GetAcceptedEvidenceAttachmentId(
                syncState?.LocalOrganisationId ?? Guid.Empty);
        }

        var hasAcceptedEvidenceLifecycle = !string.IsNullOrWhiteSpace(syncState?.AcceptedCursor);
        // Bound when an accepted QBO identity exists, or when an accepted cursor and a stored
        // attachment are both present; a cursor of "c1" with no stored attachment leaves it
        // unbound.
        var isBound = qboSourceIdentity is not null || (hasAcceptedEvidenceLifecycle && storedAttachment is not null);
        // Falls back from the QBO realm id to the attachment's source organisation ref, then to
        // its tenant id as a hyphenated Guid; an empty tenant Guid yields null rather than zeros.
        var externalOrganisationId = qboSourceIdentity?.RealmId
            ?? storedAttachment?.SourceOrganisationRef
            ?? (storedAttachment?.XeroTenantId == Guid.Empty ? null : storedAttachment?.XeroTenantId.ToString("D"));
        // True only when the file accepted evidence for a different attachment than the one now
        // stored; a missing company file gives no accepted id, so this stays false.
        var requiresRevalidation = hasAcceptedEvidenceLifecycle
            && storedAttachment is not null
            && acceptedEvidenceAttachmentId is Guid acceptedAttachmentId
            && acceptedAttachmentId != storedAttachment.AttachmentId;

        // Signed-in state wins, so a bound source shows "Signed out" only when not authenticated;
        // the null-forgiving cursor read is guarded by the blank check before it.
        return new CanonicalSourceBindingProjection(
            IsBound: isBound,
            ProviderName: qboSourceDialect
                ? SourceDialectCore.QboDisplayName
                : SourceDialectCore.XeroDisplayName,
            SourceKind: sourceDialect,
            GardeVoOrganisationId: storedAttachment?.GardeVoOrganisationId ?? qboSourceIdentity?.GardeVoCompanyId,
            ExternalOrganisationId: externalOrganisationId,
            ExternalOrganisationName: storedAttachment?.OrganisationName
                ?? (qboSourceIdentity is not null ? $"QBO realm {qboSourceIdentity.RealmId}" : isBound ? "Bound source organisation" : "Not connected"),
            BindingStatus: isBound ? "Active" : "Unbound",
            AuthenticationStatus: isAuthenticated ? "Available" : isBound ? "Signed out" : "Unavailable",
            AttachmentStatus: storedAttachment?.Status.ToString() ?? "Unavailable",
            EvidenceStatus: hasAcceptedEvidenceLifecycle || qboSourceIdentity is not null
                ? "Verified evidence accepted"
                : "No accepted evidence",
            ProviderCheckpoint: string.IsNullOrWhiteSpace(syncState?.AcceptedCursor)
                ? "Not established"
                : syncState.AcceptedCursor!,
            AcceptedAttachmentId: acceptedEvidenceAttachmentId,
            RequiresFullRevalidation: requiresRevalidation);
    }
}

public sealed record CanonicalSourceBindingProjection(
    bool IsBound,
    string ProviderName,
    string SourceKind,
    int? GardeVoOrganisationId,
    string? ExternalOrganisationId,
    string ExternalOrganisationName,
    string BindingStatus,
    string AuthenticationStatus,
    string AttachmentStatus,
    string EvidenceStatus,
    string ProviderCheckpoint,
    Guid? AcceptedAttachmentId,
    bool RequiresFullRevalidation);
