/*
 * Immutable display record for one invoice activity event, with two derived properties that
 * summarize its optional evidence fields.
 */
using System.Linq;

namespace Jalsavo.App.ViewModels;

public sealed record InvoiceActivityEventViewModel(
    string Category,
    string Description,
    string When,
    string Layer,
    string? EventId = null,
    string? Origin = null,
    string? EvidenceReferences = null,
    string? Completeness = null)
{
    /// <summary>
    /// True when at least one of the three evidence fields has non-whitespace text.
    /// </summary>
    public bool HasEvidenceDetail =>
        !string.IsNullOrWhiteSpace(Origin) ||
        !string.IsNullOrWhiteSpace(EvidenceReferences) ||
        !string.IsNullOrWhiteSpace(Completeness);

    /// <summary>
    /// Joins the non-blank fields in the order Origin, EvidenceReferences, Completeness, so "a" and
    /// "c" give "a · c"; it is empty whenever HasEvidenceDetail is false.
    /// </summary>
    public string EvidenceDetail =>
        string.Join(" · ", new[] { Origin, EvidenceReferences, Completeness }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
}
