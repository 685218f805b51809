/*
 * Builds a Xero authorization URL for the PKCE code flow. It draws a random state and verifier and
 * derives the challenge as the base64url SHA-256 of the verifier. It returns all three with the
 * URL, so the caller can check state on the redirect and send the verifier later.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Integration.Xero;

/// <summary>
/// Builds Xero authorization requests with PKCE. This deliberately does not exchange tokens.
/// </summary>
public sealed class XeroOAuthService
{
    private static readonly Uri AuthorizeEndpoint = new("https://login.xero.com/identity/connect/authorize");

    public XeroAuthorizationRequest CreateAuthorizationRequest(XeroOAuthOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ClientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.RedirectUri);

        // 32 random bytes encode to 44 Base64 characters including one padding sign, so both state
        // and verifier are 43 characters after trimming.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = options.ClientId,
            ["redirect_uri"] = options.RedirectUri,
            ["scope"] = string.Join(' ', options.Scopes.Count == 0 ? XeroOAuthOptions.DefaultPullScopes : options.Scopes),
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256"
        };

        return new XeroAuthorizationRequest(BuildUri(AuthorizeEndpoint, query), state, verifier, challenge);
    }

    private static Uri BuildUri(Uri endpoint, IReadOnlyDictionary<string, string> query)
    {
        var builder = new UriBuilder(endpoint)
        {
            Query = string.Join('&', query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value ?? string.Empty)}"))
        };
        return builder.Uri;
    }

    /// <summary>
    /// Converts standard Base64 to the URL-safe alphabet by dropping padding and replacing + and /
    /// with - and _.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
