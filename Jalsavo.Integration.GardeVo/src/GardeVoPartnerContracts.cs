/*
 * Declares the partner sign-in contracts: an authorization client that signs in, refreshes and
 * revokes, a per-organisation token store, and the token set they exchange. It also declares the
 * options that configure sign-in. Validate checks those options before use: both URIs must be
 * absolute, the client ID must not be blank, and the openid and offline_access scopes must be
 * present.
 */
namespace Jalsavo.Integration.GardeVo;

public interface IGardeVoPartnerAuthorizationClient
{
    Task<GardeVoPartnerTokenSet> SignInAsync(CancellationToken cancellationToken);
    Task<GardeVoPartnerTokenSet> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
    Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);
}

public interface IGardeVoPartnerTokenStore
{
    Task<GardeVoPartnerTokenSet?> GetAsync(Guid localOrganisationId, CancellationToken cancellationToken);
    Task SaveAsync(Guid localOrganisationId, GardeVoPartnerTokenSet tokens, CancellationToken cancellationToken);
    Task ClearAsync(Guid localOrganisationId, CancellationToken cancellationToken);
}

/// <summary>
/// Only the access and refresh tokens are declared non-nullable; the identity token and user
/// details may be null.
/// </summary>
public sealed record GardeVoPartnerTokenSet(
    string AccessToken,
    string RefreshToken,
    string? IdentityToken,
    DateTimeOffset AccessTokenExpiresUtc,
    string? Subject,
    string? DisplayName,
    string? EmailAddress);

/// <summary>
/// OIDC settings for the GardeVo partner sign-in; Scope is the space-separated scope list.
/// </summary>
public sealed class GardeVoPartnerAuthorizationOptions(Uri authority, Uri redirectUri, string clientId, string scopes)
{
    public Uri Authority { get; } = authority;
    public Uri RedirectUri { get; } = redirectUri;
    public string ClientId { get; } = clientId;
    /// <summary>
    /// The constructor's scopes argument is exposed as Scope, the single string that Validate
    /// splits.
    /// </summary>
    public string Scope { get; } = scopes;

    public void Validate()
    {
        // A null URI also fails here, since the negated property pattern is true for null.
        if (Authority is not { IsAbsoluteUri: true } || RedirectUri is not { IsAbsoluteUri: true })
            throw new ArgumentException("The GardeVo authority and redirect URI must be absolute.");
        if (string.IsNullOrWhiteSpace(ClientId))
            throw new ArgumentException("A GardeVo client ID is required.");
        // The session service refreshes tokens, so the refresh scope must be asked for.
        var scopes = (Scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!scopes.Contains("openid") || !scopes.Contains("offline_access"))
            throw new ArgumentException("The GardeVo scopes must include openid and offline_access.");
    }
}
