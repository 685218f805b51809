namespace Jalsavo.Domain.Integration;

/// <summary>
/// Defines the available jalsavo source dialect values.
/// </summary>
public enum JalsavoSourceDialect
{
    /// <summary>
    /// None is zero, so a default or unset value reads as None.
    /// </summary>
    None = 0,
    XeroBlue = 1,
    Qbo = 2,
    QuickBooksOnline = 3,
    Unknown = 4
}
