/*
 * Declares the per-organisation reads behind provider publishing: local contacts and posted sales
 * invoices to publish, plus lookup of provider line references.
 */
namespace Jalsavo.Application.Sync;

public interface IProviderPublishingCandidateSource
{
    IReadOnlyList<ProviderPublishingContactCandidate> LoadLocalContactPublishingCandidates(Guid organisationId);
    IReadOnlyList<ProviderPublishingInvoiceCandidate> LoadPostedSalesInvoicePublishingCandidates(Guid organisationId);
    ProviderPublishingLineReferences ResolveProviderLineReferences(string provider, string remoteOrganisationId, string accountCode);
}
