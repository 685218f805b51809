/*
 * Immutable display row for one payroll sensitive-field reveal event; Summary joins its six text
 * fields into one sentence.
 */
using Jalsavo.Application.Payroll;

namespace Jalsavo.App.ViewModels;

public sealed record PayrollSensitiveRevealAuditViewModel(
    string OccurredAt,
    string EventType,
    string Reference,
    string WorkspaceKey,
    string FieldName,
    string Actor)
{
    public string Summary => $"{EventType}: {FieldName} for {Reference} in {WorkspaceKey} by {Actor} at {OccurredAt}.";
}
