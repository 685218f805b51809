namespace Jalsavo.Integration.Xero;

/// <summary>
/// Marker type for the Xero integration.
/// </summary>
public sealed class XeroIntegrationMarker
{
    /// <summary>
    /// A fixed display name; the type holds no state.
    /// </summary>
    public string IntegrationName => "Xero";
}
