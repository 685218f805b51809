/*
 * Holds a local contact's id, revision, display name and optional email.
 */
#nullable enable

namespace Jalsavo.Application.Sync;

public sealed record ProviderPublishingContactCandidate(
    string LocalContactId,
    int LocalRevision,
    string DisplayName,
    string? Email);
