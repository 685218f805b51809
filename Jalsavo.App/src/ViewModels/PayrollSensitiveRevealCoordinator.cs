/*
 * Tracks which sensitive payroll values are currently shown unmasked and writes an audit record
 * whenever one is revealed. The shell supplies its state through delegates that are read on every
 * call, so the current section, selected row and user are read fresh each time. CreateMetric
 * builds a metric whose displayed text depends on whether its key is in the revealed set.
 * RevealMetric toggles that key but audits only the unmask direction, while RevealField audits a
 * named field without touching the set, and Clear drops every reveal.
 */
using Jalsavo.Application;
using Jalsavo.Application.Security;
using Jalsavo.Persistence.Sqlite;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;

namespace Jalsavo.App.ViewModels;

internal sealed class PayrollSensitiveRevealCoordinator
{
    private readonly Func<LocalCompanyFileDatabase> _database;
    private readonly Func<JalsavoUserContext> _userContext;
    private readonly Func<WorkspaceSectionViewModel> _currentSection;
    private readonly Func<WorkItemRowViewModel?> _selectedReferenceDetailRow;
    private readonly ObservableCollection<PayrollSensitiveRevealAuditViewModel> _revealEvents;
    private readonly Action<string> _setDraftWorkflowStatus;
    private readonly Action<string, string> _showNotice;
    private readonly Action _notifyRevealChanged;
    /// <summary>
    /// Holds keys built by RevealKey; the set lives only in memory, so reveals last until Clear
    /// runs or the coordinator is discarded.
    /// </summary>
    private readonly HashSet<string> _revealedFields;

    public PayrollSensitiveRevealCoordinator(
        Func<LocalCompanyFileDatabase> database,
        Func<JalsavoUserContext> userContext,
        Func<WorkspaceSectionViewModel> currentSection,
        Func<WorkItemRowViewModel?> selectedReferenceDetailRow,
        ObservableCollection<PayrollSensitiveRevealAuditViewModel> revealEvents,
        Action<string> setDraftWorkflowStatus,
        Action<string, string> showNotice,
        Action notifyRevealChanged)
    {
        _database = database;
        _userContext = userContext;
        _currentSection = currentSection;
        _selectedReferenceDetailRow = selectedReferenceDetailRow;
        _revealEvents = revealEvents;
        _setDraftWorkflowStatus = setDraftWorkflowStatus;
        _showNotice = showNotice;
        _notifyRevealChanged = notifyRevealChanged;
        _revealedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Audits a reveal for a free-form field name without any metric, so no key is added and no
    /// displayed metric changes state. A blank name is recorded as "Sensitive payroll field".
    /// </summary>
    internal void RevealField(string fieldName)
    {
        var requestedField = string.IsNullOrWhiteSpace(fieldName) ? "Sensitive payroll field" : fieldName.Trim();
        if (!_currentSection().IsPayrollSurface)
        {
            _setDraftWorkflowStatus("Payroll sensitive reveal is only available inside Payroll surfaces.");
            _showNotice("Sensitive reveal unavailable", "Payroll sensitive reveal is only available inside Payroll surfaces.");
            return;
        }

        var row = _selectedReferenceDetailRow();
        if (row is null)
        {
            _setDraftWorkflowStatus("Select a payroll evidence row before revealing sensitive details.");
            _showNotice("Sensitive reveal unavailable", "Select a payroll evidence row before revealing sensitive details.");
            return;
        }

        RecordReveal(row, requestedField);
        _notifyRevealChanged();
    }

    /// <summary>
    /// Unlike RevealField, these guards only set the workflow status and show no notice.
    /// </summary>
    internal void RevealMetric(DetailMetricViewModel metric)
    {
        if (metric is null || !metric.HasSensitiveReveal)
        {
            _setDraftWorkflowStatus("This field does not have a sensitive value available to reveal.");
            return;
        }

        if (!_currentSection().IsPayrollSurface)
        {
            _setDraftWorkflowStatus("Payroll sensitive reveal is only available inside Payroll surfaces.");
            return;
        }

        var row = _selectedReferenceDetailRow();
        if (row is null)
        {
            _setDraftWorkflowStatus("Select a payroll evidence row before revealing sensitive details.");
            return;
        }

        // Masking again writes no audit; the key is simply removed.
        if (metric.IsSensitiveRevealed)
        {
            _revealedFields.Remove(metric.SensitiveRevealKey);
            _setDraftWorkflowStatus($"{metric.SensitiveFieldName} is masked again for {row.Reference}.");
            _notifyRevealChanged();
            return;
        }

        // The key is added only after the audit event is saved, so if the save throws, the field
        // stays masked.
        RecordReveal(row, metric.SensitiveFieldName);
        _revealedFields.Add(metric.SensitiveRevealKey);
        _notifyRevealChanged();
    }

    internal void Clear()
    {
        _revealedFields.Clear();
    }

    /// <summary>
    /// Returns a plain, non-revealable metric when the value is empty or placeholder text, or when
    /// no row is selected. Otherwise the key combines workspace, reference and field name:
    /// "Payroll:Bank Accounts", "EMP-7" and "Account number" give "PAYROLL:BANK
    /// ACCOUNTS|EMP-7|ACCOUNT NUMBER". The real value is displayed only while that key is in the
    /// set.
    /// </summary>
    internal DetailMetricViewModel CreateMetric(string label, string maskedValue, string fieldClass, string sensitiveValue, string fieldName = null)
    {
        var value = (sensitiveValue ?? string.Empty).Trim();
        var row = _selectedReferenceDetailRow();
        if (!HasSensitiveValue(value) || row is null)
        {
            return new DetailMetricViewModel(label, maskedValue);
        }

        // The optional fieldName keeps the key independent of the label wording; without it, the
        // label serves as the field name.
        var stableFieldName = string.IsNullOrWhiteSpace(fieldName) ? label : fieldName.Trim();
        var key = RevealKey(_currentSection().WorkspaceKey, row.Reference, stableFieldName);
        var isRevealed = _revealedFields.Contains(key);
        return new DetailMetricViewModel(label, isRevealed ? value : maskedValue, fieldClass, value, key, stableFieldName, isRevealed);
    }

    /// <summary>
    /// Saves the audit event first; the event list, inspector entry and status update run only
    /// after the save returns, so a failed save leaves no reveal on screen.
    /// </summary>
    private void RecordReveal(WorkItemRowViewModel row, string fieldName)
    {
        var section = _currentSection();
        var caller = _userContext().User.DisplayName;
        // The view model carries local time as day/month/year text, while the stored record uses
        // UTC.
        var reveal = new PayrollSensitiveRevealAuditViewModel(
            DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            "PayrollSensitiveFieldReveal",
            row.Reference,
            section.WorkspaceKey,
            fieldName,
            caller);

        // The record uses the demo seed's organisation id, and its JSON payload repeats the
        // surface, the caller and the view model's summary.
        _database().SavePayrollAuditEvent(new LocalPayrollAuditEventRecord(
            Guid.NewGuid(),
            JalsavoDemoSeed.OrganisationId.Value,
            row.Reference,
            reveal.EventType,
            fieldName,
            JsonSerializer.Serialize(new
            {
                SurfaceKey = section.WorkspaceKey,
                Caller = caller,
                reveal.Summary
            }),
            DateTime.UtcNow,
            _userContext().User.UserId.Value));
        // Inserting at index 0 puts the newest reveal at the top of both lists.
        _revealEvents.Insert(0, reveal);
        section.InspectorEvents.Insert(0, new InspectorEventViewModel("Sensitive field revealed", $"{fieldName} reveal was explicitly audited for {row.Reference}.", reveal.EventType));
        _setDraftWorkflowStatus($"{reveal.EventType} recorded for {row.Reference}. Source payroll evidence remains read-only.");
    }

    private static string RevealKey(string workspaceKey, string reference, string fieldName) => $"{workspaceKey}|{reference}|{fieldName}".ToUpperInvariant();

    /// <summary>
    /// A value counts as revealable only if it is non-blank and contains none of the placeholder
    /// phrases, compared case-insensitively: "$1,234.50" passes, while "Masked by default" and
    /// "None captured" do not.
    /// </summary>
    private static bool HasSensitiveValue(string value) => !string.IsNullOrWhiteSpace(value)
        && !value.Contains("masked", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("not captured", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("none captured", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("no ", StringComparison.OrdinalIgnoreCase);
}
