/*
 * Bundles an authorization URL with its state, code verifier and code challenge.
 */
namespace Jalsavo.Integration.Xero;

public sealed record XeroAuthorizationRequest(
    Uri AuthorizationUrl,
    string State,
    string CodeVerifier,
    string CodeChallenge);
