
/*
 * Classifies document timeline evidence by source layer and records whether its occurrence time is
 * available.
 */
namespace Jalsavo.Application.Timeline;

public enum DocumentTimelineEvidenceLayer
{
    SourceSnapshot,
    LocalOverlay,
    PostingLedger,
    ProviderPublication,
    ProviderConfirmation,
    AccessAudit
}

public enum DocumentTimelineCompletenessState
{
    Complete,
    OccurrenceTimeUnavailable
}
