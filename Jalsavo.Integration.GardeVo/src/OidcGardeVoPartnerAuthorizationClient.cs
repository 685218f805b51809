/*
 * Implements the GardeVo authorization client on top of the Duende OIDC client. Sign-in runs the
 * browser login flow, refresh exchanges a refresh token, and revocation posts to the authority's
 * connect/revoke endpoint through a separate HttpClient. Sign-in and refresh both turn protocol
 * errors into InvalidOperationException messages. Both also build their token sets through
 * CreateTokenSet, which reads the subject, name and email claims only when a user principal is
 * present.
 */
using Jalsavo.Application.Sync;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using System.Collections.Generic;
using System.Net.Http;

namespace Jalsavo.Integration.GardeVo;

/// <summary>
/// Signs staff in to GardeVo through OIDC and refreshes or revokes their tokens; every token set
/// it returns carries both an access token and a refresh token.
/// </summary>
public sealed class OidcGardeVoPartnerAuthorizationClient : IGardeVoPartnerAuthorizationClient
{
    private readonly OidcClient _client;
    private readonly GardeVoPartnerAuthorizationOptions _options;
    private readonly HttpClient _http;

    public OidcGardeVoPartnerAuthorizationClient(
        GardeVoPartnerAuthorizationOptions options,
        IBrowser browser,
        HttpMessageHandler? backchannelHandler = null)
    {
        // Options are validated before the OIDC client is built. The authority is passed on with
        // its trailing slash trimmed.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(browser);
        options.Validate();
        _options = options;

        var clientOptions = new OidcClientOptions
        {
            Authority = options.Authority.AbsoluteUri.TrimEnd('/'),
            ClientId = options.ClientId,
            RedirectUri = options.RedirectUri.AbsoluteUri,
            Scope = options.Scope,
            Browser = browser
        };
        if (backchannelHandler is not null)
            clientOptions.BackchannelHandler = backchannelHandler;
        _client = new OidcClient(clientOptions);
        // One backchannel handler serves both the OIDC client and the revocation HttpClient, and
        // disposeHandler false leaves the handler's lifetime with whoever supplied it.
        _http = backchannelHandler is null
            ? new HttpClient()
            : new HttpClient(backchannelHandler, disposeHandler: false);
    }

    public async Task<GardeVoPartnerTokenSet> SignInAsync(CancellationToken cancellationToken)
    {
        // LoginAsync drives the interactive flow through the supplied browser, and an error result
        // becomes an InvalidOperationException carrying the provider's code and description.
        var result = await _client.LoginAsync(new LoginRequest(), cancellationToken);
        if (result.IsError)
            throw new InvalidOperationException(BuildProtocolError("GardeVo sign-in failed", result.Error, result.ErrorDescription));

        return CreateTokenSet(
            result.AccessToken,
            result.RefreshToken,
            result.IdentityToken,
            result.AccessTokenExpiration,
            result.User);
    }

    public async Task<GardeVoPartnerTokenSet> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        // No user principal is passed for a refresh, so the returned set has no subject, name or
        // email; GardeVoPartnerSessionService fills those fields from its stored set. A thrown
        // InvalidOperationException makes that service clear the stored tokens.
        var result = await _client.RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken);
        if (result.IsError)
        {
            throw new InvalidOperationException(BuildProtocolError(
                "GardeVo token refresh failed",
                result.Error,
                result.ErrorDescription));
        }

        // RFC 6749 authorization servers may omit a rotated refresh token on a
        // refresh response. Preserve a previously issued refresh token only in
        // that incomplete-response case; interactive sign-in still requires a
        // rotating refresh credential from GardeVo.
        return CreateTokenSet(
            result.AccessToken,
            string.IsNullOrWhiteSpace(result.RefreshToken) ? refreshToken : result.RefreshToken,
            result.IdentityToken,
            result.AccessTokenExpiration,
            user: null);
    }

    public async Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        // The relative path resolves against the Authority URI with a trailing slash, so any path in
        // the authority is kept.
        var revocationEndpoint = new Uri(new Uri(_options.Authority.AbsoluteUri.TrimEnd('/') + "/"), "connect/revoke");
        // Only the client_id, the token and a refresh_token type hint are posted, as a
        // form-encoded body.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string?>
        {
            ["client_id"] = _options.ClientId,
            ["token"] = refreshToken,
            ["token_type_hint"] = "refresh_token"
        });
        using var response = await _http.PostAsync(revocationEndpoint, content, cancellationToken);
        // A non-success status throws HttpRequestException; DisconnectAsync still clears the
        // stored tokens in that case.
        response.EnsureSuccessStatusCode();
    }

    private static GardeVoPartnerTokenSet CreateTokenSet(
        string? accessToken,
        string? refreshToken,
        string? identityToken,
        DateTimeOffset accessTokenExpiration,
        System.Security.Claims.ClaimsPrincipal? user)
    {
        // Both tokens must be present, while the identity token may be null and is passed on as it
        // is.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
            throw new InvalidOperationException("GardeVo did not return the access and rotating refresh tokens required by Jalsavo.");
        // Claims are looked up by the short names sub, name and email. With a null user or a
        // missing claim, the field stays null.
        return new GardeVoPartnerTokenSet(
            accessToken,
            refreshToken,
            identityToken,
            accessTokenExpiration,
            user?.FindFirst("sub")?.Value,
            user?.FindFirst("name")?.Value,
            user?.FindFirst("email")?.Value);
    }

    /// <summary>
    /// An empty error code becomes "protocol_error", e.g. "GardeVo sign-in failed: protocol_error
    /// (timeout)."
    /// </summary>
    private static string BuildProtocolError(string prefix, string error, string? description)
    {
        // Example without a description: the error invalid_grant with the prefix "GardeVo token
        // refresh failed" gives "GardeVo token refresh failed: invalid_grant."
        var normalizedError = string.IsNullOrWhiteSpace(error) ? "protocol_error" : error;
        return string.IsNullOrWhiteSpace(description)
            ? $"{prefix}: {normalizedError}."
            : $"{prefix}: {normalizedError} ({description}).";
    }
}
