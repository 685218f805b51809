/*
 * Records for one connected Xero tenant, with its OAuth tokens, expiry and granted scopes, plus an
 * optional cursor for resuming synchronisation.
 */
namespace Jalsavo.Integration.Xero;

public sealed record XeroTenantConnection(
    Guid ConnectionId,
    Guid OrganisationId,
    Guid TenantId,
    string TenantName,
    string AccessToken,
    string RefreshToken,
    DateTime AccessTokenExpiresAtUtc,
    IReadOnlyList<string> Scopes,
    DateTime CreatedAtUtc);

public sealed record XeroSyncCursor(
    string Resource,
    DateTime? ModifiedSinceUtc = null,
    int? JournalOffset = null);
