/*
 * Hands out GardeVo tokens per local organisation, keeping one token set in the token store for
 * each organisation ID. GetTokensAsync returns the stored set while it has more than a minute
 * left. Otherwise it trades the refresh token for a new set through the authorization client and
 * saves that set. Interactive sign-in runs only when the caller asks for it. A failed refresh
 * clears the stored set, and DisconnectAsync revokes the refresh token before clearing the set.
 */
namespace Jalsavo.Integration.GardeVo;

public sealed class GardeVoPartnerSessionService
{
    /// <summary>
    /// With this one-minute skew, a token that expires at 10:00:30 is already refreshed at
    /// 10:00:00, because 10:00:30 is not later than 10:01:00.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(1);
    private readonly IGardeVoPartnerAuthorizationClient _authorizationClient;
    private readonly IGardeVoPartnerTokenStore _tokenStore;
    private readonly TimeProvider _timeProvider;

    public GardeVoPartnerSessionService(
        IGardeVoPartnerAuthorizationClient authorizationClient,
        IGardeVoPartnerTokenStore tokenStore,
        TimeProvider? timeProvider = null)
    {
        _authorizationClient = authorizationClient;
        _tokenStore = tokenStore;
        // The expiry check reads the current time from this provider, and it falls back to the
        // system clock when none is given.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<GardeVoPartnerTokenSet> GetTokensAsync(
        Guid localOrganisationId,
        bool forceInteractive = false,
        CancellationToken cancellationToken = default)
    {
        if (localOrganisationId == Guid.Empty)
            throw new ArgumentException("A local Jalsavo organisation ID is required.", nameof(localOrganisationId));

        // forceInteractive skips the stored tokens, so the user can pick or re-consent the account.
        var stored = forceInteractive ? null : await _tokenStore.GetAsync(localOrganisationId, cancellationToken);
        if (stored is not null && stored.AccessTokenExpiresUtc > _timeProvider.GetUtcNow().Add(RefreshSkew))
            return stored;

        if (stored is not null && !string.IsNullOrWhiteSpace(stored.RefreshToken))
        {
            try
            {
                var refreshed = await _authorizationClient.RefreshAsync(stored.RefreshToken, cancellationToken);
                // Refresh results can arrive without identity claims, so subject, display name and
                // email are copied from the stored set wherever the new set lacks them.
                refreshed = refreshed with
                {
                    Subject = refreshed.Subject ?? stored.Subject,
                    DisplayName = refreshed.DisplayName ?? stored.DisplayName,
                    EmailAddress = refreshed.EmailAddress ?? stored.EmailAddress
                };
                await _tokenStore.SaveAsync(localOrganisationId, refreshed, cancellationToken);
                return refreshed;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any refresh failure other than cancellation removes the stored set, so the next
                // call finds nothing and asks for sign-in instead of retrying the same refresh
                // token. Cancellation is rethrown and leaves the store untouched.
                await _tokenStore.ClearAsync(localOrganisationId, cancellationToken);
                if (!forceInteractive)
                    throw new GardeVoPartnerReauthenticationRequiredException();
            }
        }

        // Reached with no stored set, or with an expiring set that has no refresh token. Without
        // forceInteractive, the caller has to start sign-in itself.
        if (!forceInteractive)
            throw new GardeVoPartnerReauthenticationRequiredException();

        // Reached only when interactive sign-in is asked for.
        var signedIn = await _authorizationClient.SignInAsync(cancellationToken);
        await _tokenStore.SaveAsync(localOrganisationId, signedIn, cancellationToken);
        return signedIn;
    }

    public async Task DisconnectAsync(Guid localOrganisationId, CancellationToken cancellationToken)
    {
        var stored = await _tokenStore.GetAsync(localOrganisationId, cancellationToken);
        try
        {
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.RefreshToken))
                await _authorizationClient.RevokeRefreshTokenAsync(stored.RefreshToken, cancellationToken);
        }
        finally
        {
            // Clearing runs even when revocation throws, so the local tokens are gone either way
            // while the exception still reaches the caller.
            await _tokenStore.ClearAsync(localOrganisationId, cancellationToken);
        }
    }
}

/// <summary>
/// Because it derives from InvalidOperationException, handlers for that type also catch this one.
/// </summary>
public sealed class GardeVoPartnerReauthenticationRequiredException : InvalidOperationException
{
    public GardeVoPartnerReauthenticationRequiredException()
        : base("GardeVo sign-in is required before Jalsavo can continue.")
    {
    }
}
