/*
 * Builds the security context for one user: operating mode, organisation, identity and membership,
 * with permissions read from the membership. Both factories give the membership the same
 * organisation and user ids as the context.
 */
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Security;

namespace Jalsavo.Application.Security;

/// <summary>
/// As a record, two contexts are equal when all four members are equal; the factories keep
/// OrganisationId equal to the membership's organisation.
/// </summary>
public sealed record JalsavoUserContext(
    JalsavoOperatingMode OperatingMode,
    OrganisationId OrganisationId,
    JalsavoUserIdentity User,
    OrganisationMembership Membership)
{
    /// <summary>
    /// Permissions come only from Membership, not from the role stored in User.
    /// </summary>
    public UserPermissionSet Permissions => Membership.Permissions;

    /// <summary>
    /// Always ThisDevice mode with the Owner role, and the membership reuses the same organisation
    /// and user ids.
    /// </summary>
    public static JalsavoUserContext LocalOwner(
        OrganisationId organisationId,
        UserId userId) =>
        new(
            JalsavoOperatingMode.ThisDevice,
            organisationId,
            JalsavoUserIdentity.LocalOwner(userId),
            new OrganisationMembership(
                organisationId,
                userId,
                JalsavoUserRole.Owner));

    public static JalsavoUserContext ForRole(
        JalsavoOperatingMode operatingMode,
        OrganisationId organisationId,
        UserId userId,
        JalsavoUserRole role,
        bool isServerAuthenticated = false) =>
        new(
            operatingMode,
            organisationId,
            new JalsavoUserIdentity(
                userId,
                role.ToString(),
                role.ToString().ToLowerInvariant() + "@jalsavo.local",
                role,
                IsLocalOwner:
                    operatingMode == JalsavoOperatingMode.ThisDevice &&
                    role == JalsavoUserRole.Owner,
                IsServerAuthenticated: isServerAuthenticated,
                LastAuthenticatedAt: isServerAuthenticated
                    ? DateTime.UtcNow
                    : null),
            new OrganisationMembership(
                organisationId,
                userId,
                role));
}
