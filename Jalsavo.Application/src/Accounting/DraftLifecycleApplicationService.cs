/*
 * Applies a lifecycle action to a draft document through a fixed sequence of steps. The service
 * first checks organisation membership, then asks the posting authority whether the actor may
 * perform the operation mapped from the action. Only then does the store carry out the transition
 * with the caller's expected revision. Either check fails by throwing before the store is asked to
 * change anything, and the returned domain document is turned into a record.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

public sealed class DraftLifecycleApplicationService
{
    private readonly IJalsavoStore store;
    /// <summary>
    /// Optional. When it is null, the Authority property builds a fresh PostingAuthorityService
    /// over the same store on each access.
    /// </summary>
    private readonly PostingAuthorityService? authority;

    public DraftLifecycleApplicationService(IJalsavoStore store, PostingAuthorityService? authority = null)
    {
        this.store = store;
        this.authority = authority;
    }

    /// <summary>Applies a governed lifecycle transition to a draft document.
    /// The actor must already be an organisation member.</summary>
    public async Task<DraftAccountingDocumentRecord> TransitionDraftAsync(TransitionDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var draftId = DraftAccountingDocumentId.From(command.DraftId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        await Authority.EnsureOperationAllowedAsync(organisationId, actorUserId, ResolveLifecycleAuthorityOperation(command.LifecycleAction), cancellationToken);

        // The untrimmed action string goes to the store, although the authority mapping above
        // compared a trimmed copy.
        var result = await store.TransitionDraftAccountingDocumentAsync(
            organisationId,
            draftId,
            command.ExpectedRevision,
            command.LifecycleAction,
            actorUserId,
            cancellationToken);

        return DraftAccountingDocumentRecord.FromDomain(result);
    }

    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        var allowed = await store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken);
        if (!allowed)
            throw new OrganisationAccessDeniedException(organisationId.Value);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive after trimming. For example, " Authorise " maps
    /// to AllocateDocumentNumber, while "authorise" falls through to EditDraft, as does any
    /// unlisted action.
    /// </summary>
    private static PostingAuthorityOperation ResolveLifecycleAuthorityOperation(string lifecycleAction)
        => lifecycleAction.Trim() switch
        {
            "Authorise" => PostingAuthorityOperation.AllocateDocumentNumber,
            "MarkSent" => PostingAuthorityOperation.PostDraft,
            _ => PostingAuthorityOperation.EditDraft,
        };

    private PostingAuthorityService Authority => authority ?? new PostingAuthorityService(store);
}
