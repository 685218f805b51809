namespace Jalsavo.App.Services;

/// <summary>
/// The desktop build's channel: Production offers the production GardeVo hosts only; Uat also
/// offers the UAT and Local environments.
/// </summary>
public enum JalsavoDesktopChannel
{
    Production,
    Uat
}

/// <summary>
/// Reads the channel from JALSAVO_DESKTOP_CHANNEL (Production when unset), and the Local
/// environment's bridge base URLs from JALSAVO_GARDEVO_LOCAL_XB_URL and
/// JALSAVO_GARDEVO_LOCAL_QBO_URL, which point the program at a bridge on this machine.
/// </summary>
public static class JalsavoDesktopChannelSettings
{
    public static JalsavoDesktopChannel Current =>
        Enum.TryParse<JalsavoDesktopChannel>(Environment.GetEnvironmentVariable("JALSAVO_DESKTOP_CHANNEL"), ignoreCase: true, out var channel)
            ? channel
            : JalsavoDesktopChannel.Production;

    public static string LocalApiBaseUrl(bool qbo, string defaultUrl) =>
        Environment.GetEnvironmentVariable(qbo ? "JALSAVO_GARDEVO_LOCAL_QBO_URL" : "JALSAVO_GARDEVO_LOCAL_XB_URL") is { Length: > 0 } url
            ? url
            : defaultUrl;
}
