namespace Jalsavo.Domain.Security;

/// <summary>
/// Defines the available organisation membership status values.
/// </summary>
public enum OrganisationMembershipStatus
{
    /// <summary>
    /// Active is zero, so a default status value reads as Active.
    /// </summary>
    Active = 0,
    Invited = 1,
    Suspended = 2,
    Revoked = 3
}
