/*
 * Registers the application layer with the dependency container: one demo store seeded with a
 * fixed organisation and user, the application services, and the local contact and accounting
 * clients, all as singletons. Any service that takes IJalsavoStore gets that same store instance
 * for the life of the container. Each store is in memory, so its data lasts only as long as the
 * process.
 */
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.Application;

public static class JalsavoApplicationServiceCollectionExtensions
{
    public static IServiceCollection AddJalsavoApplication(this IServiceCollection services)
    {
        // The factory runs once, on the first resolve of IJalsavoStore, not here at registration.
        services.AddSingleton<IJalsavoStore>(_ => JalsavoDemoSeed.CreateStore());
        services.AddSingleton<PostingAuthorityService>();
        services.AddSingleton<AccountingDraftApplicationService>();
        services.AddSingleton<CorrectionApplicationService>();
        services.AddSingleton<CutoverApplicationService>();
        services.AddSingleton<DraftLifecycleApplicationService>();
        services.AddSingleton<PaymentApplicationService>();
        services.AddSingleton<PostingApplicationService>();
        services.AddSingleton<TaxCalculationService>();
        services.AddSingleton<ContactApplicationService>();
        services.AddSingleton<ILocalContactClient, LocalContactClient>();
        // This client gets its own store from a fresh CreateStore call, not the singleton
        // registered above, so the two never share state.
        services.AddSingleton<IAccountingClient>(_ => new LocalAccountingClient(
            JalsavoDemoSeed.CreateStore(),
            new Organisation(JalsavoDemoSeed.OrganisationId, "Jalsavo Demo Organisation"),
            JalsavoDemoSeed.UserId));
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}

public static class JalsavoDemoSeed
{
    /// <summary>
    /// Fixed ids mean every store built by CreateStore, and the accounting client, refer to the
    /// same organisation and user.
    /// </summary>
    public static readonly OrganisationId OrganisationId = OrganisationId.From(Guid.Parse("11111111-1111-1111-1111-111111111111"));
    public static readonly UserId UserId = UserId.From(Guid.Parse("22222222-2222-2222-2222-222222222222"));

    /// <summary>
    /// Each call builds a new store holding the demo organisation and one active bookkeeper
    /// membership for the demo user.
    /// </summary>
    public static InMemoryJalsavoStore CreateStore()
    {
        return new InMemoryJalsavoStore(
            new Organisation(OrganisationId, "Jalsavo Demo Organisation"),
            new OrganisationMembership(OrganisationId, UserId, JalsavoUserRole.Bookkeeper, OrganisationMembershipStatus.Active));
    }
}
