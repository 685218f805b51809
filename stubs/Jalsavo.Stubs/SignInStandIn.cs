// Stand-in for the GardeVo partner sign-in service (OpenID Connect provider; its authority is the
// bridge's base URL). It signs in whoever asks: discovery, a key set, authorize with code + PKCE
// (S256) redirecting to the given redirect_uri, token (authorization_code, refresh_token),
// userinfo and revoke. Tokens live in memory until the stand-in stops.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalsavo.Stubs;

public sealed class SignInStandIn
{
    private const string Subject = "stand-in-user";
    private const string DisplayName = "Stand-in User";
    private const string EmailAddress = "stand-in.user@example.invalid";
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    private readonly RSA _key = RSA.Create(2048);
    private readonly string _keyId = Guid.NewGuid().ToString("N");
    private readonly ConcurrentDictionary<string, AuthorizationCode> _codes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _accessTokens = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();

    private sealed record AuthorizationCode(string ClientId, string RedirectUri, string CodeChallenge, string? Nonce, string Scope);

    public void Map(RouteGroupBuilder group, string prefix)
    {
        group.MapGet("/.well-known/openid-configuration", (HttpContext context) =>
        {
            var authority = Authority(context);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = authority,
                ["authorization_endpoint"] = $"{authority}/connect/authorize",
                ["token_endpoint"] = $"{authority}/connect/token",
                ["userinfo_endpoint"] = $"{authority}/connect/userinfo",
                ["revocation_endpoint"] = $"{authority}/connect/revoke",
                ["jwks_uri"] = $"{authority}/.well-known/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "none" }
            });
        });
        group.MapGet("/.well-known/jwks", () =>
        {
            var parameters = _key.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = _keyId, n = Base64Url.EncodeToString(parameters.Modulus), e = Base64Url.EncodeToString(parameters.Exponent) }
                }
            });
        });
        // Any client_id and any absolute redirect_uri are accepted here and the scope is stored
        // unchecked, whereas an OpenID Connect provider only redirects to a URI registered for
        // that client.
        group.MapGet("/connect/authorize", (HttpContext context) =>
        {
            var query = context.Request.Query;
            string? redirectUri = query["redirect_uri"];
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || string.IsNullOrEmpty(query["client_id"]))
                return Results.BadRequest("client_id and an absolute redirect_uri are required.");
            string? error = query["response_type"] != "code" ? "unsupported_response_type"
                : string.IsNullOrEmpty(query["code_challenge"]) || query["code_challenge_method"] != "S256" ? "invalid_request"
                : null;
            var parameters = new Dictionary<string, string?> { ["state"] = query["state"] };
            if (error is null)
            {
                var code = NewToken();
                _codes[code] = new AuthorizationCode(query["client_id"]!, redirectUri!, query["code_challenge"]!, query["nonce"], query["scope"].ToString());
                parameters["code"] = code;
            }
            else
            {
                parameters["error"] = error;
            }

            return Results.Redirect(Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(redirect.AbsoluteUri, parameters));
        });
        group.MapPost("/connect/token", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // A code here stays valid until it is redeemed or the process stops, whereas
                    // OAuth 2.0 requires an authorization code to expire shortly after it is
                    // issued.
                    if (!_codes.TryRemove(form["code"].ToString(), out var code)
                        || code.ClientId != form["client_id"] || code.RedirectUri != form["redirect_uri"])
                        return TokenError("invalid_grant", "The code is unknown, used, or was issued to another client or redirect URI.");
                    var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
                    if (challenge != code.CodeChallenge)
                        return TokenError("invalid_grant", "The code_verifier does not match the code_challenge.");
                    // An id_token is issued here whatever the scope, even without openid, which
                    // OpenID Connect requires before it returns one.
                    return IssueTokens(Authority(context), code.ClientId, code.Scope, code.Nonce, includeIdentityToken: true);
                case "refresh_token":
                    // The refresh token is not tied to a client here, so any client_id can redeem
                    // it and gets tokens for that client_id. OAuth 2.0 binds a refresh token to
                    // the client it was issued to.
                    if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var scope))
                        return TokenError("invalid_grant", "The refresh token is unknown or revoked.");
                    return IssueTokens(Authority(context), form["client_id"].ToString(), scope, null, includeIdentityToken: false);
                default:
                    return TokenError("unsupported_grant_type", null);
            }
        });
        group.MapMethods("/connect/userinfo", ["GET", "POST"], (HttpContext context) => IsAccessTokenValid(context)
            ? Results.Json(new { sub = Subject, name = DisplayName, email = EmailAddress })
            : Results.Unauthorized());
        group.MapPost("/connect/revoke", async (HttpContext context) =>
        {
            var token = (await context.Request.ReadFormAsync())["token"].ToString();
            _refreshTokens.TryRemove(token, out _);
            _accessTokens.TryRemove(token, out _);
            return Results.Ok();
        });

        string Authority(HttpContext context) => StandInServer.BaseUrl(context, prefix);
    }

    /// <summary>
    /// True when the request carries a Bearer access token this stand-in issued and that has not
    /// expired or been revoked.
    /// </summary>
    public bool IsAccessTokenValid(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
            && _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var expires)
            && expires > DateTimeOffset.UtcNow;
    }

    private IResult IssueTokens(string issuer, string clientId, string scope, string? nonce, bool includeIdentityToken)
    {
        var accessToken = NewToken();
        var refreshToken = NewToken();
        _accessTokens[accessToken] = DateTimeOffset.UtcNow.Add(AccessTokenLifetime);
        _refreshTokens[refreshToken] = scope;
        var response = new Dictionary<string, object>
        {
            ["access_token"] = accessToken,
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["refresh_token"] = refreshToken,
            ["scope"] = scope
        };
        if (includeIdentityToken)
            response["id_token"] = CreateIdentityToken(issuer, clientId, nonce);
        return Results.Json(response);
    }

    /// <summary>
    /// An RS256 JWT signed with the key the jwks endpoint publishes.
    /// </summary>
    private string CreateIdentityToken(string issuer, string clientId, string? nonce)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object> { ["iss"] = issuer, ["aud"] = clientId, ["sub"] = Subject, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["name"] = DisplayName, ["email"] = EmailAddress };
        if (nonce is not null)
            claims["nonce"] = nonce;
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = _keyId }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = _key.SignData(Encoding.ASCII.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{header}.{payload}.{Base64Url.EncodeToString(signature)}";
    }

    private static IResult TokenError(string error, string? description)
        => Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
