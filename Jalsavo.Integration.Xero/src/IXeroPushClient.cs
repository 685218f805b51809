/*
 * Contract for sending one outbox item to a connected Xero tenant and getting back a push result.
 */
namespace Jalsavo.Integration.Xero;

public interface IXeroPushClient
{
    Task<XeroPushResult> PushAsync(
        XeroTenantConnection connection,
        XeroOutboxItem item,
        CancellationToken cancellationToken = default);
}
