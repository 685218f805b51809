/*
 * Registers the Xero services as singletons and binds the pull and push interfaces to the fake
 * clients. One store instance, and its in-memory data, therefore serves every resolve for the
 * container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.Integration.Xero;

/// <summary>
/// Registers the in-memory Xero integration adapter for host apps.
/// </summary>
public static class JalsavoXeroServiceCollectionExtensions
{
    public static IServiceCollection AddJalsavoXeroIntegration(this IServiceCollection services)
    {
        services.AddSingleton<XeroOAuthService>();
        services.AddSingleton<InMemoryXeroSyncStore>();
        services.AddSingleton<IXeroPullClient, FakeXeroPullClient>();
        services.AddSingleton<IXeroPushClient, FakeXeroPushClient>();
        services.AddSingleton<XeroPullSyncService>();
        services.AddSingleton<XeroPushSyncService>();
        return services;
    }
}
