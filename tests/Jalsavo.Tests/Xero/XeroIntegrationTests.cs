/*
 * Tests the Xero OAuth request and the pull and push sync services with an in-memory store and
 * fake clients. The authorisation test recomputes the S256 code challenge from the returned
 * verifier and compares every query parameter. The pull test checks that a second run reads
 * nothing, and the push test checks a mixed run of one success and one rejection.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Jalsavo.Integration.Xero;

namespace Jalsavo.Tests.Xero;

public sealed class XeroIntegrationTests
{
    [Fact]
    public void AuthorizationRequestCarriesAnS256ChallengeOfItsVerifier()
    {
        var request = new XeroOAuthService().CreateAuthorizationRequest(
            new XeroOAuthOptions("client-1", "http://localhost/callback", []));

        var query = HttpUtility.ParseQueryString(request.AuthorizationUrl.Query);
        // The expected challenge is the SHA-256 of the ASCII verifier in base64url form: "+"
        // becomes "-", "/" becomes "_", and the trailing "=" padding is dropped.
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(request.CodeVerifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal("code", query["response_type"]);
        Assert.Equal("client-1", query["client_id"]);
        Assert.Equal(expected, query["code_challenge"]);
        Assert.Equal("S256", query["code_challenge_method"]);
        Assert.Equal(request.State, query["state"]);
        Assert.Equal(string.Join(' ', XeroOAuthOptions.DefaultPullScopes), query["scope"]);
    }

    [Fact]
    public async Task PullAdvancesTheCursorsSoTheNextRunReadsNothingNew()
    {
        var store = new InMemoryXeroSyncStore();
        var pull = new XeroPullSyncService(store, new FakeXeroPullClient());
        var organisationId = Guid.NewGuid();
        var tenant = pull.ConnectDemoTenant(organisationId);

        var first = await pull.RunPullAsync(organisationId, tenant.TenantId);
        // The first run must read records and advance the cursors, so an immediate second run
        // reads zero records.
        var second = await pull.RunPullAsync(organisationId, tenant.TenantId);

        Assert.Equal("Completed", first.Status);
        Assert.True(first.Steps.Sum(step => step.RecordsRead) > 0);
        Assert.Equal(0, second.Steps.Sum(step => step.RecordsRead));
        // Pulling for an organisation the tenant was not connected to throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pull.RunPullAsync(Guid.NewGuid(), tenant.TenantId));
    }

    [Fact]
    public async Task PushSendsPendingChangesAndRecordsRejections()
    {
        var store = new InMemoryXeroSyncStore();
        var pull = new XeroPullSyncService(store, new FakeXeroPullClient());
        var push = new XeroPushSyncService(store, new FakeXeroPushClient(), pull);
        var organisationId = Guid.NewGuid();
        var tenant = pull.ConnectDemoTenant(organisationId);
        var invoiceId = Guid.NewGuid();
        // The lower-case "invoice" type is accepted. The contact is forced to fail validation, so
        // the run ends CompletedWithErrors and schedules a follow-up pull.
        push.EnqueueSupportedTestChange(organisationId, tenant.TenantId, "invoice", invoiceId);
        push.EnqueueSupportedTestChange(organisationId, tenant.TenantId, "Contact", Guid.NewGuid(), forceValidationError: true);

        var run = await push.RunPushAsync(organisationId, tenant.TenantId);

        Assert.Equal("CompletedWithErrors", run.Status);
        Assert.Equal($"xero-invoice-{invoiceId:N}", run.Steps.Single(step => step.Status == "Succeeded").RemoteId);
        Assert.NotEmpty(run.Steps.Single(step => step.Status == "Failed").ValidationErrors);
        Assert.NotNull(run.FollowUpPullRunId);
        // "Payment" is not a supported change type, so queuing it throws ArgumentException.
        Assert.Throws<ArgumentException>(() => push.EnqueueSupportedTestChange(organisationId, tenant.TenantId, "Payment", Guid.NewGuid()));
    }
}
