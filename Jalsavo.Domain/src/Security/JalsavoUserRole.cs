namespace Jalsavo.Domain.Security;

/// <summary>
/// Defines the available jalsavo user role values.
/// </summary>
public enum JalsavoUserRole
{
    /// <summary>
    /// Owner is zero, so a default role value reads as Owner.
    /// </summary>
    Owner = 0,
    Admin = 1,
    Accountant = 2,
    Bookkeeper = 3,
    ReadOnly = 4,
    Auditor = 5,
    AccountantAdmin = 6
}
