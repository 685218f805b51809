namespace Jalsavo.App.Services;

/// <summary>
/// The dialect names the GardeVo dialog works with ("xero-blue", "qbo", "none") and the provider
/// names shown for them.
/// </summary>
public static class SourceDialectCore
{
    public const string Qbo = "qbo";
    public const string QboDisplayName = "QuickBooks";
    public const string XeroDisplayName = "Xero";
}
