/*
 * Registers the GardeVo bridge services as singletons, wiring the in-memory attachment store and
 * FakeGardeVoBridgeClient behind their interfaces, so one provider shares a single store and its
 * state.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.Integration.GardeVo;

public static class JalsavoGardeVoServiceCollectionExtensions
{
    public static IServiceCollection AddJalsavoGardeVoBridgeIntegration(this IServiceCollection services)
    {
        services.AddSingleton<IGardeVoBridgeAttachmentStore, InMemoryGardeVoBridgeAttachmentStore>();
        services.AddSingleton<IGardeVoBridgeClient, FakeGardeVoBridgeClient>();
        services.AddSingleton<GardeVoBridgeSetupService>();
        services.AddSingleton<GardeVoBridgeConnectionFlowService>();
        return services;
    }
}
