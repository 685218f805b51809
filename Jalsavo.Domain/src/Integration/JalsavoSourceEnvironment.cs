namespace Jalsavo.Domain.Integration;

/// <summary>
/// Defines the available jalsavo source environment values.
/// </summary>
public enum JalsavoSourceEnvironment
{
    /// <summary>
    /// Unspecified is zero, so a default value reads as Unspecified.
    /// </summary>
    Unspecified = 0,
    Production = 1,
    Uat = 2,
    Local = 3,
    Unknown = 4
}
