using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Security;

/// <summary>
/// Links a User to an Organisation/company file with a role.
/// </summary>
public sealed record OrganisationMembership(
    OrganisationId OrganisationId,
    UserId UserId,
    JalsavoUserRole Role = JalsavoUserRole.Owner,
    OrganisationMembershipStatus Status = OrganisationMembershipStatus.Active)
{
    /// <summary>
    /// Recomputed from Role on every read, so a copy with a new Role gets matching permissions.
    /// Status plays no part.
    /// </summary>
    public UserPermissionSet Permissions => UserPermissionSet.ForRole(Role);
}
