namespace Jalsavo.Integration.Xero;

/// <summary>
/// Non-secret shape for Xero OAuth configuration. Tokens deliberately do not belong here.
/// </summary>
public sealed record XeroOAuthOptions(string ClientId, string RedirectUri, IReadOnlyList<string> Scopes)
{
    /// <summary>
    /// These are used when Scopes is empty. offline_access asks for a refresh token, and the other
    /// scopes are read-only.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultPullScopes =
    [
        "offline_access",
        "accounting.settings.read",
        "accounting.contacts.read",
        "accounting.invoices.read",
        "accounting.payments.read",
        "accounting.banktransactions.read",
        "accounting.manualjournals.read",
        "accounting.journals.read"
    ];
}
