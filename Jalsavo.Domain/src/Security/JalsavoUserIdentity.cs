/*
 * Holds the signed-in user's id, name, optional email, role and how they were authenticated, with
 * a factory for a fixed local owner identity.
 */
using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Security;

/// <summary>
/// Represents the authenticated user context used by application workflows.
/// </summary>
public sealed record JalsavoUserIdentity(
    UserId UserId,
    string DisplayName,
    string? Email,
    JalsavoUserRole Role,
    bool IsLocalOwner,
    bool IsServerAuthenticated,
    DateTime? LastAuthenticatedAt)
{
    /// <summary>
    /// There is no server sign-in here, so IsServerAuthenticated is false and LastAuthenticatedAt
    /// stays null.
    /// </summary>
    public static JalsavoUserIdentity LocalOwner(UserId userId) => new(
        UserId: userId,
        DisplayName: "Local Owner",
        Email: "local-owner@jalsavo.local",
        Role: JalsavoUserRole.Owner,
        IsLocalOwner: true,
        IsServerAuthenticated: false,
        LastAuthenticatedAt: null);
}
