namespace Jalsavo.Domain.Security;

/// <summary>
/// Defines the available jalsavo operating mode values.
/// </summary>
public enum JalsavoOperatingMode
{
    /// <summary>
    /// LocalSingleUser is zero, so an unset mode defaults to it.
    /// </summary>
    LocalSingleUser = 0,
    TeamServerConnected = 1,
    TeamServerOfflineCache = 2,
    LocalOnly = 3,
    ThisDevice = 4,
    OfflineCache = 5,
    TeamServer = 6,
    CustomerSupervisedPosting = 7,
    LocalIndividual = 8,
    CleanRoomManual = 9
}
