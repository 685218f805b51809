/*
 * Each method answers the same timeline query request with one kind of fact: source snapshots,
 * local events or provider facts.
 */
namespace Jalsavo.Application.Timeline;

public interface IDocumentTimelineEvidenceStore
{
    IReadOnlyList<DocumentTimelineSourceSnapshotFact> LoadSourceSnapshotFacts(DocumentTimelineQueryRequest request);
    IReadOnlyList<DocumentTimelineLocalEventFact> LoadLocalEventFacts(DocumentTimelineQueryRequest request);
    IReadOnlyList<DocumentTimelineProviderFact> LoadProviderFacts(DocumentTimelineQueryRequest request);
}
