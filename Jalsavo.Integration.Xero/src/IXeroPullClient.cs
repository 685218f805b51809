/*
 * Contract for pulling one Xero resource for a tenant from a sync cursor, returning counts, the
 * next cursor position and per-call diagnostics.
 */
namespace Jalsavo.Integration.Xero;

public interface IXeroPullClient
{
    Task<XeroPullPage> PullAsync(
        XeroTenantConnection connection,
        XeroSyncCursor cursor,
        CancellationToken cancellationToken = default);
}

public sealed record XeroPullPage(
    string Resource,
    int RecordsRead,
    int PagesRead,
    DateTime? NextModifiedSinceUtc,
    int? NextJournalOffset,
    IReadOnlyList<XeroApiCallDiagnostic> Diagnostics);
