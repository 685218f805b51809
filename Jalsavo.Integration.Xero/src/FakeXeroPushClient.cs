/*
 * Simulates pushing an outbox item. Any payload containing forceValidationError, in any letter
 * case, fails with one message and no Xero id, and all other payloads succeed.
 */
namespace Jalsavo.Integration.Xero;

/// <summary>
/// Deterministic outbound client used by tests.
/// </summary>
public sealed class FakeXeroPushClient : IXeroPushClient
{
    public Task<XeroPushResult> PushAsync(XeroTenantConnection connection, XeroOutboxItem item, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (item.Payload.Contains("forceValidationError", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new XeroPushResult(false, null, new[] { "Xero rejected the test change because forceValidationError was supplied." }));
        }

        // Example: EntityType Invoice gives "xero-invoice-" followed by the id's 32 hex digits
        // without hyphens.
        return Task.FromResult(new XeroPushResult(true, $"xero-{item.EntityType.ToLowerInvariant()}-{item.EntityId:N}", Array.Empty<string>()));
    }
}
