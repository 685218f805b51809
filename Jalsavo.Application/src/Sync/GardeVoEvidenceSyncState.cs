/*
 * Sync position for each organisation; a null AcceptedCursor makes the next run pull FullLatest.
 */
#nullable enable

namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidenceSyncState(
    Guid LocalOrganisationId,
    string? AcceptedCursor,
    Guid? LastSuccessfulRunId,
    DateTime UpdatedAtUtc);
