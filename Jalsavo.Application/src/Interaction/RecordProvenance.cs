/*
 * Turns a record's provenance into display values, taking label and tone from a sync problem or
 * otherwise from the authority kind, plus a detail line from the source name and reference.
 */
namespace Jalsavo.Application.Interaction;

public sealed record RecordProvenance(
    RecordAuthorityKind Authority,
    RecordSyncState SyncState,
    bool IsReadOnly,
    string SourceName,
    string? SourceReference = null);

public sealed record RecordProvenancePresentation(
    string Label,
    string Detail,
    string Tone,
    bool IsReadOnly);

public sealed class RecordProvenancePresentationMapper
{
    public RecordProvenancePresentation Map(RecordProvenance provenance)
    {
        ArgumentNullException.ThrowIfNull(provenance);

        // Conflict, Failed and AwaitingSync take precedence over authority, so a JalsavoPosted
        // record in Failed state shows "Sync failed" with danger tone; an unlisted authority
        // throws.
        var (authorityLabel, tone) = provenance.SyncState switch
        {
            RecordSyncState.Conflict => ("Sync conflict", "danger"),
            RecordSyncState.Failed => ("Sync failed", "danger"),
            RecordSyncState.AwaitingSync => ("Awaiting sync", "warning"),
            _ => provenance.Authority switch
            {
                RecordAuthorityKind.ImportedEvidence => ("Imported evidence · Read only", "neutral"),
                RecordAuthorityKind.LocalDraft => ("Local draft", "info"),
                RecordAuthorityKind.JalsavoPosted => ("Posted in Jalsavo", "success"),
                RecordAuthorityKind.ServerAuthoritative => ("Jalsavo team record", "success"),
                RecordAuthorityKind.Projection => ("Accounting projection", "neutral"),
                _ => throw new ArgumentOutOfRangeException(nameof(provenance))
            }
        };

        // A blank or whitespace source name falls back to a placeholder, so the detail is never
        // empty.
        var source = string.IsNullOrWhiteSpace(provenance.SourceName)
            ? "Source unavailable"
            : provenance.SourceName;
        // Example: source "Bank feed" with reference "TX-9" gives "Bank feed · TX-9"; a blank
        // reference leaves just the source.
        var detail = string.IsNullOrWhiteSpace(provenance.SourceReference)
            ? source
            : $"{source} · {provenance.SourceReference}";

        // IsReadOnly passes through unchanged, independent of the ImportedEvidence label's "Read
        // only" text.
        return new RecordProvenancePresentation(authorityLabel, detail, tone, provenance.IsReadOnly);
    }
}
