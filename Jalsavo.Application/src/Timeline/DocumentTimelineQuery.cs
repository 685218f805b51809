/*
 * Builds one time-ordered history for a single document entity. It loads three kinds of evidence
 * from the injected store: source snapshots, local events and provider publication facts. Each
 * kind is mapped into DocumentTimelineEvent records, and each provider fact can expand into
 * several events. The combined list is then cut at an optional as-at time, stripped of repeated
 * event IDs and sorted. The query keeps no state of its own between calls, so each Execute call
 * reads the store afresh.
 */
namespace Jalsavo.Application.Timeline;

public sealed class DocumentTimelineQuery(IDocumentTimelineEvidenceStore evidenceStore)
{
    private readonly IDocumentTimelineEvidenceStore evidenceStore = evidenceStore;

    /// <summary>
    /// Returns a new array on every call. The caller gets an empty array when the store yields no
    /// facts or when every event falls after the cutoff.
    /// </summary>
    public IReadOnlyList<DocumentTimelineEvent> Execute(DocumentTimelineQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Company.CompanyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.EntityType);
        // Either identity is enough on its own. Only when both the local ID is blank and the
        // source identity is null does the request fail, and the ArgumentException names the whole
        // request.
        if (string.IsNullOrWhiteSpace(request.LocalEntityId) && request.SourceIdentity is null)
            throw new ArgumentException("A stable local or source entity identity is required.", nameof(request));

        var events = new List<DocumentTimelineEvent>();
        // The load order matters only to DistinctBy below, which keeps the first event seen for
        // each ID. Every event ID starts with a kind tag such as "source-snapshot:" or
        // "local-event:", so repeats can only collapse within one kind.
        events.AddRange(evidenceStore.LoadSourceSnapshotFacts(request).Select(ToSnapshotEvent));
        events.AddRange(evidenceStore.LoadLocalEventFacts(request).Select(ToLocalEvent));
        events.AddRange(evidenceStore.LoadProviderFacts(request).SelectMany(ToProviderEvents));
        // Normalises the cutoff to UTC so it compares like-for-like with each event's
        // OrderingTimeUtc. A null cutoff stays null and disables the filter.
        var asAtUtc = request.AsAtUtc?.ToUniversalTime();
        // The cutoff is inclusive, so an event exactly at the as-at time is kept. Events with
        // equal ordering times are tie-broken by ordinal event ID, which makes the output
        // deterministic. For example, "local-event:..." sorts before "provider-attempt:..."
        // because 'l' precedes 'p'.
        return events
            .Where(item => !asAtUtc.HasValue || item.OrderingTimeUtc <= asAtUtc.Value)
            .DistinctBy(item => item.EventId, StringComparer.Ordinal)
            .OrderBy(item => item.OrderingTimeUtc)
            .ThenBy(item => item.EventId, StringComparer.Ordinal)
            .ToArray();
    }

    private static DocumentTimelineEvent ToSnapshotEvent(DocumentTimelineSourceSnapshotFact fact)
    {
        // A snapshot whose source gave no occurrence time is marked OccurrenceTimeUnavailable instead
        // of Complete, and its description says so.
        var hasSourceTime = fact.SourceUpdatedAtUtc.HasValue;
        // Among the batch-style references, the import batch wins over the datapack snapshot,
        // which wins over the evidence run. This event never carries a local revision or an
        // operation reference.
        return new DocumentTimelineEvent(
            $"source-snapshot:{fact.SnapshotId:D}",
            fact.SourceUpdatedAtUtc,
            fact.CapturedAtUtc,
            "Source snapshot captured",
            hasSourceTime
                ? $"Captured source record {fact.SourceRecordId} with its source occurrence time."
                : $"Captured source record {fact.SourceRecordId}; the source supplied no occurrence time.",
            DocumentTimelineEvidenceLayer.SourceSnapshot,
            null,
            fact.SourceSystem,
            fact.SnapshotId.ToString("D"),
            FirstReference(fact.ImportBatchId, fact.DatapackSnapshotId, fact.EvidenceRunId),
            fact.WebhookEventId?.ToString("D"),
            null,
            null,
            null,
            hasSourceTime ? DocumentTimelineCompletenessState.Complete : DocumentTimelineCompletenessState.OccurrenceTimeUnavailable);
    }

    /// <summary>
    /// Local events are always marked Complete with the fixed origin "Jalsavo". The evidence layer
    /// is inferred from the fact's free-text layer name rather than stored as an enum.
    /// </summary>
    private static DocumentTimelineEvent ToLocalEvent(DocumentTimelineLocalEventFact fact)
    {
        return new DocumentTimelineEvent(
            $"local-event:{fact.EventId:D}",
            fact.OccurredAtUtc,
            null,
            fact.Category,
            fact.Description,
            ParseLocalLayer(fact.Layer),
            Actor: fact.Actor,
            Origin: "Jalsavo",
            LocalRevision: fact.LocalRevision,
            CompletenessState: DocumentTimelineCompletenessState.Complete);
    }

    /// <summary>
    /// A lazy iterator, so nothing is built until Execute enumerates it. One fact yields up to two
    /// operation events, one event per attempt, and at most one mapping event and one confirmation
    /// event.
    /// </summary>
    private static IEnumerable<DocumentTimelineEvent> ToProviderEvents(DocumentTimelineProviderFact fact)
    {
        var operation = fact.Operation;
        // Any authority other than JalsavoOwned counts as provider-owned, including values
        // added later. A fact without an operation takes its mapping's authority.
        var providerOwned = (operation?.RecordAuthority ?? fact.Mapping?.RecordAuthority) != Application.Sync.ProviderRecordAuthority.JalsavoOwned;
        var source = providerOwned ? "Provider-owned" : "Jalsavo-owned";
        // A fact without an operation has no queued or status event; its attempts, mapping and
        // confirmation carry no operation revision or reference.
        if (operation is not null)
            yield return new DocumentTimelineEvent(
                $"provider-operation:{operation.OperationId:D}:created",
                operation.CreatedAtUtc,
                null,
                "Provider publication queued",
                providerOwned
                    ? $"A provider-owned record operation ({operation.OperationKind}) was queued for local revision {operation.LocalRevision}."
                    : $"Jalsavo queued {operation.OperationKind} for its local revision {operation.LocalRevision}.",
                DocumentTimelineEvidenceLayer.LocalOverlay,
                Origin: providerOwned ? "Provider-owned sync operation" : "Jalsavo publishing outbox",
                LocalRevision: operation.LocalRevision,
                ProviderOperationReference: operation.OperationId.ToString("D"),
                CompletenessState: DocumentTimelineCompletenessState.Complete);

        // A status event appears only when the operation changed after creation. If UpdatedAtUtc
        // equals CreatedAtUtc, nothing beyond the queued event is emitted. A non-blank LastError
        // is appended after the status.
        if (operation is not null && operation.UpdatedAtUtc > operation.CreatedAtUtc)
            yield return new DocumentTimelineEvent(
                $"provider-operation:{operation.OperationId:D}:current-status",
                operation.UpdatedAtUtc,
                null,
                "Provider publication status",
                string.IsNullOrWhiteSpace(operation.LastError)
                    ? $"Provider operation status is {operation.Status}."
                    : $"Provider operation status is {operation.Status}: {operation.LastError}",
                DocumentTimelineEvidenceLayer.LocalOverlay,
                Origin: providerOwned ? "Provider-owned sync operation" : "Jalsavo publishing outbox",
                LocalRevision: operation.LocalRevision,
                ProviderOperationReference: operation.OperationId.ToString("D"),
                CompletenessState: DocumentTimelineCompletenessState.Complete);

        foreach (var attempt in fact.Attempts)
        {
            // An attempt that has not completed is placed at its start time. The HTTP suffix
            // appears only when a code exists, for example "Attempt 2 finished with Failed (HTTP
            // 503)."
            yield return new DocumentTimelineEvent(
                $"provider-attempt:{attempt.AttemptId:D}",
                attempt.CompletedAtUtc ?? attempt.StartedAtUtc,
                null,
                "Provider publication attempt",
                $"Attempt {attempt.AttemptNumber} finished with {attempt.Status}{(attempt.HttpStatusCode is not null ? $" (HTTP {attempt.HttpStatusCode})" : string.Empty)}.",
                DocumentTimelineEvidenceLayer.LocalOverlay,
                null,
                "Provider transport",
                null,
                null,
                attempt.ProviderRequestId,
                operation?.LocalRevision,
                operation?.OperationId.ToString("D"),
                null,
                DocumentTimelineCompletenessState.Complete);
        }

        // The description reuses the ownership label computed above. The remote revision is passed
        // in the same argument slot that attempts use for the provider request ID.
        if (fact.Mapping is { } mapping)
            yield return new DocumentTimelineEvent(
                $"provider-mapping:{mapping.MappingId:D}",
                mapping.UpdatedAtUtc,
                null,
                "Provider mapping recorded",
                $"{source} record mapping to {mapping.RemoteSystem} entity {mapping.RemoteEntityId} is {mapping.State}.",
                DocumentTimelineEvidenceLayer.LocalOverlay,
                null,
                mapping.RemoteSystem,
                null,
                null,
                mapping.RemoteRevision,
                operation?.LocalRevision,
                operation?.OperationId.ToString("D"),
                mapping.MappingId.ToString("D"),
                DocumentTimelineCompletenessState.Complete);

        // This is the only provider event placed in the ProviderConfirmation layer. Its origin
        // falls back to "Provider evidence pull" when the fact has no mapping, and its mapping
        // reference is then null.
        if (fact.Confirmation is { } confirmation)
            yield return new DocumentTimelineEvent(
                $"provider-confirmation:{confirmation.ConfirmationId:D}",
                confirmation.UpdatedAtUtc,
                null,
                "Provider confirmation",
                $"Provider round-trip confirmation for the {source.ToLowerInvariant()} record is {confirmation.Status}.",
                DocumentTimelineEvidenceLayer.ProviderConfirmation,
                null,
                fact.Mapping?.RemoteSystem ?? "Provider evidence pull",
                null,
                confirmation.EvidenceImportId?.ToString("D"),
                confirmation.EvidenceFrontier,
                operation?.LocalRevision,
                operation?.OperationId.ToString("D"),
                fact.Mapping?.MappingId.ToString("D"),
                DocumentTimelineCompletenessState.Complete);
    }

    /// <summary>
    /// Matching is case-insensitive substring search, and the posting keywords are checked before
    /// "access". So "ledger access" maps to PostingLedger, and a name matching none of the keywords
    /// maps to LocalOverlay. The layer name must not be null, because Contains is called on it
    /// directly.
    /// </summary>
    private static DocumentTimelineEvidenceLayer ParseLocalLayer(string layer) =>
        layer.Contains("ledger", StringComparison.OrdinalIgnoreCase)
        || layer.Contains("posting", StringComparison.OrdinalIgnoreCase)
        || layer.Contains("payment", StringComparison.OrdinalIgnoreCase)
        || layer.Contains("correction", StringComparison.OrdinalIgnoreCase)
            ? DocumentTimelineEvidenceLayer.PostingLedger
            : layer.Contains("access", StringComparison.OrdinalIgnoreCase)
                ? DocumentTimelineEvidenceLayer.AccessAudit
                : DocumentTimelineEvidenceLayer.LocalOverlay;

    /// <summary>
    /// Returns the first non-null value in argument order, formatted as a hyphenated GUID, or null
    /// when every value is null. For example, (null, X, Y) yields X's "D" string.
    /// </summary>
    private static string? FirstReference(params Guid?[] values) =>
        values.FirstOrDefault(value => value.HasValue)?.ToString("D");
}
