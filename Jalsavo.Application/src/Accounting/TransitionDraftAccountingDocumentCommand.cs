/*
 * Requests a lifecycle action on a draft at an expected revision.
 */
namespace Jalsavo.Application.Accounting;

public sealed record TransitionDraftAccountingDocumentCommand(
    Guid OrganisationId,
    Guid DraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    string LifecycleAction);
