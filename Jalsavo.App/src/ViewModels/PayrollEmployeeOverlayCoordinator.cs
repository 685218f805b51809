/*
 * Stores local edits ("overlays") to imported payroll employee rows in the company-file database
 * and shows them on the rows of the Payroll:Employees section. ValidateEditor checks the editor
 * fields, SaveOverlay packs them into a JSON payload and stores it, and RefreshCache then reloads
 * that employee's active overlays. RefreshCache updates the shared overlay, revision and
 * modified-at dictionaries and rewrites the shown row through UpdateRowOverlayState.
 * HydratePersistedState does the same for every employee when the file loads, and also turns
 * stored audit events into reveal-audit entries. State shared with the owner comes in as
 * constructor delegates and dictionaries, which this class reads and changes in place.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application;
using Jalsavo.Application.Security;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The delegates are called each time they are needed rather than once, so a method always sees the
/// owner's current database, user, sections and selection.
/// </summary>
internal sealed class PayrollEmployeeOverlayCoordinator(
    PayrollWorkspaceViewModel payroll,
    Func<LocalCompanyFileDatabase> database,
    Func<JalsavoUserContext> userContext,
    Func<Dictionary<string, WorkspaceSectionViewModel>> sections,
    Func<WorkItemRowViewModel?> selectedReferenceDetailRow,
    Action<WorkItemRowViewModel?> setSelectedReferenceDetailRow,
    Action<WorkItemRowViewModel?> setSelectedWorkItemRow,
    Action<string> setDraftWorkflowStatus,
    Action refreshLocalAccountingActivityFeedRecords,
    Action notifyWorkItemPagingChanged,
    Dictionary<string, Dictionary<string, string>> overlays,
    Dictionary<string, int> overlayRevisions,
    Dictionary<string, string> overlayModifiedAt)
{
    private PayrollWorkspaceViewModel payroll = payroll;
    private Func<LocalCompanyFileDatabase> database = database;
    private Func<JalsavoUserContext> userContext = userContext;
    private Func<Dictionary<string, WorkspaceSectionViewModel>> sections = sections;
    private Func<WorkItemRowViewModel?> selectedReferenceDetailRow = selectedReferenceDetailRow;
    private Action<WorkItemRowViewModel?> setSelectedReferenceDetailRow = setSelectedReferenceDetailRow;
    private Action<WorkItemRowViewModel?> setSelectedWorkItemRow = setSelectedWorkItemRow;
    private Action<string> setDraftWorkflowStatus = setDraftWorkflowStatus;
    private Action refreshLocalAccountingActivityFeedRecords = refreshLocalAccountingActivityFeedRecords;
    private Action notifyWorkItemPagingChanged = notifyWorkItemPagingChanged;
    /// <summary>
    /// These three dictionaries are keyed by source employee id and are changed in place, so the
    /// owner sees each update without being told. RefreshCache adds, replaces or removes an entry
    /// in all three together.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> overlays = overlays;
    private Dictionary<string, int> overlayRevisions = overlayRevisions;
    private Dictionary<string, string> overlayModifiedAt = overlayModifiedAt;
    /// <summary>
    /// Each employee row as imported, kept when an overlay is first applied to it, so the row can
    /// return to it once no active overlay is left.
    /// </summary>
    private readonly Dictionary<string, WorkItemRowViewModel> importedRows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key of the employee grid in the sections map. It is also the fallback workspace key for
    /// audit events whose payload has none.
    /// </summary>
    private const string PayrollEmployeesSectionKey = "Payroll:Employees";

    /// <summary>
    /// Returns an empty map instead of throwing when the JSON is malformed or not a flat
    /// string-to-string object (a numeric value also raises JsonException). A literal null gives an
    /// empty map too. The copy makes key lookups ignore case.
    /// </summary>
    internal static Dictionary<string, string> DeserializePayload(string payloadJson)
    {
        try
        {
            return new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(payloadJson) ?? [],
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Only the status "Discarded", in any letter case, is inactive. Every other status counts as
    /// active, including empty or unknown ones.
    /// </summary>
    internal static bool IsActiveOverlay(LocalPayrollEmployeeOverlayRecord overlay)
    {
        return !string.Equals(overlay.Status, "Discarded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The fallback is used only when the payload is null or the key is missing. A key that is
    /// present with an empty value returns the empty string.
    /// </summary>
    internal static string ReadOverlayString(IReadOnlyDictionary<string, string>? payload, string key, string fallback)
    {
        return payload is not null && payload.TryGetValue(key, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, which leaves only that message in the
    /// validation status. The draft workflow status is changed only on success.
    /// </summary>
    internal bool ValidateEditor()
    {
        if (string.IsNullOrWhiteSpace(payroll.PayrollEmployeeFirstName) && string.IsNullOrWhiteSpace(payroll.PayrollEmployeeLastName))
        {
            payroll.PayrollEmployeeValidationStatus = "Enter at least a first or last name before saving.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(payroll.PayrollEmployeeNumber))
        {
            payroll.PayrollEmployeeValidationStatus = "Employee number is required.";
            return false;
        }

        // The email check is loose: blank passes, and otherwise it needs an '@' that is neither
        // first nor last. For example "a@b" passes, while "a@" and "@b" fail.
        if (!string.IsNullOrWhiteSpace(payroll.PayrollEmployeeEmail) &&
            (!payroll.PayrollEmployeeEmail.Contains('@', StringComparison.Ordinal) ||
             payroll.PayrollEmployeeEmail.StartsWith("@", StringComparison.Ordinal) ||
             payroll.PayrollEmployeeEmail.EndsWith("@", StringComparison.Ordinal)))
        {
            payroll.PayrollEmployeeValidationStatus = "Enter a valid employee email address.";
            return false;
        }

        payroll.PayrollEmployeeValidationStatus = "Payroll employee fields validated.";
        setDraftWorkflowStatus(payroll.PayrollEmployeeValidationStatus);
        return true;
    }

    /// <summary>
    /// With no selected row nothing is saved and no status changes.
    /// </summary>
    internal void SaveOverlay(string overlayType, string detail, string status = "Active")
    {
        var selected = selectedReferenceDetailRow();
        if (selected is null)
        {
            return;
        }

        var sourceEmployeeId = selected.Reference;
        var organisationId = JalsavoDemoSeed.OrganisationId.Value;
        // Loads every overlay for the employee and this type regardless of status, so a Discarded
        // record still supplies the id and revision for the next save.
        var latest = database()
            .LoadPayrollEmployeeOverlays(organisationId)
            .Where(overlay => string.Equals(overlay.SourceEmployeeId, sourceEmployeeId, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(overlay.OverlayType, overlayType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(overlay => overlay.CreatedAt)
            .FirstOrDefault();
        // The same instant is stored as the record's CreatedAt and as lastModified in the payload.
        // Because RefreshCache orders by CreatedAt, the newest save becomes the displayed overlay.
        var modifiedAt = DateTime.UtcNow;
        var payload = BuildPayload();
        // These metadata keys are written after BuildPayload, so they are always present. None of
        // them clash with the editor keys.
        payload["overlayType"] = overlayType;
        payload["overlayDetail"] = detail;
        payload["lastModified"] = modifiedAt.ToString("O", CultureInfo.InvariantCulture);
        payload["sourceEmployeeId"] = sourceEmployeeId;
        // The id of the latest overlay of this type is reused, so saves chain per employee and
        // type. The revision goes up by one: a previous revision 3 becomes 4, and no previous
        // record gives 1.
        var record = new LocalPayrollEmployeeOverlayRecord(
            latest?.OverlayId ?? Guid.NewGuid(),
            organisationId,
            sourceEmployeeId,
            overlayType,
            modifiedAt,
            userContext().User.UserId.Value,
            (latest?.Revision ?? 0) + 1,
            status,
            JsonSerializer.Serialize(payload));
        database().SavePayrollEmployeeOverlay(record);
        // The cache and row refresh have to run after the save so the reload sees the new record.
        RefreshCache(sourceEmployeeId);
        refreshLocalAccountingActivityFeedRecords();
        payroll.PayrollEmployeeOverlayStatus =
            $"{overlayType} payroll employee overlay saved at revision {record.Revision}. Imported payroll evidence was not edited.";
        setDraftWorkflowStatus(payroll.PayrollEmployeeOverlayStatus);
    }

    internal void RefreshCache(string sourceEmployeeId)
    {
        // Filters to one employee's active overlays of every type, oldest first, so the last
        // element is the newest save.
        var overlays = database()
            .LoadPayrollEmployeeOverlays(JalsavoDemoSeed.OrganisationId.Value)
            .Where(overlay => string.Equals(overlay.SourceEmployeeId, sourceEmployeeId, StringComparison.OrdinalIgnoreCase))
            .Where(IsActiveOverlay)
            .OrderBy(overlay => overlay.CreatedAt)
            .ToArray();
        if (overlays.Length == 0)
        {
            this.overlays.Remove(sourceEmployeeId);
            overlayRevisions.Remove(sourceEmployeeId);
            overlayModifiedAt.Remove(sourceEmployeeId);
            // With no active overlay left, the row returns to its imported values and its count is
            // reset to zero.
            UpdateRowOverlayState(sourceEmployeeId, "Read-only evidence", 0, null);
            return;
        }

        // The shown payload comes from the newest overlay only, but the revision is the highest
        // among all active overlays. For example, if Profile is at revision 2 and Bank at revision
        // 5, and Profile was saved last, Profile's payload is shown with revision 5.
        var latest = overlays[^1];
        var payload = DeserializePayload(latest.PayloadJson);
        this.overlays[sourceEmployeeId] = payload;
        overlayRevisions[sourceEmployeeId] = overlays.Max(overlay => overlay.Revision);
        // Converted to local time and formatted with a fixed day-first pattern, so the text does
        // not depend on the current culture.
        overlayModifiedAt[sourceEmployeeId] = latest.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        // The row's count is the number of active overlay records for the employee across all
        // types.
        UpdateRowOverlayState(sourceEmployeeId, "Local overlay", overlays.Length, payload);
    }

    /// <summary>
    /// Steps the same way as RefreshCache for every employee with an active overlay. Employees
    /// without one are skipped, so their existing dictionary entries and rows stay as they are.
    /// </summary>
    internal void HydratePersistedState(
        IReadOnlyList<LocalPayrollEmployeeOverlayRecord> persistedPayrollEmployeeOverlays,
        IReadOnlyList<LocalPayrollAuditEventRecord> persistedPayrollAuditEvents,
        ObservableCollection<PayrollSensitiveRevealAuditViewModel> revealEvents)
    {
        // Clearing first means each row is captured again as imported the first time an overlay is
        // applied after this load.
        importedRows.Clear();
        // Grouping ignores case to match the case-insensitive lookups used elsewhere for source
        // employee ids.
        foreach (var group in persistedPayrollEmployeeOverlays.GroupBy(overlay => overlay.SourceEmployeeId, StringComparer.OrdinalIgnoreCase))
        {
            var overlays = group.Where(IsActiveOverlay).OrderBy(overlay => overlay.CreatedAt).ToArray();
            if (overlays.Length == 0)
            {
                continue;
            }

            var latest = overlays.Last();
            var payload = DeserializePayload(latest.PayloadJson);
            this.overlays[group.Key] = payload;
            overlayRevisions[group.Key] = overlays.Max(overlay => overlay.Revision);
            overlayModifiedAt[group.Key] = latest.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            UpdateRowOverlayState(group.Key, "Local overlay", overlays.Length, payload);
        }

        // Audit events are appended to revealEvents without clearing it. A missing workspace key
        // or actor falls back to the employee section key or "Local Owner".
        foreach (var auditEvent in persistedPayrollAuditEvents)
        {
            var workspaceKey = ReadPayrollAuditPayloadValue(auditEvent.PayloadJson, "workspaceKey", PayrollEmployeesSectionKey);
            var actor = ReadPayrollAuditPayloadValue(auditEvent.PayloadJson, "actor", "Local Owner");
            revealEvents.Add(new PayrollSensitiveRevealAuditViewModel(
                auditEvent.OccurredAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                auditEvent.EventType,
                auditEvent.SourceEmployeeId,
                workspaceKey,
                auditEvent.FieldName,
                actor));
        }
    }

    /// <summary>
    /// Shows the editor's current values on the selected row without saving anything. The row is
    /// marked as a local overlay with a count of at least 1, even before any overlay is stored.
    /// </summary>
    internal void UpdateSelectedRow()
    {
        var selected = selectedReferenceDetailRow();
        if (selected is null || !sections().TryGetValue(PayrollEmployeesSectionKey, out var workspace))
        {
            return;
        }

        // Blank start date or email keep the row's current text through DisplayIfSet. Name,
        // reference, status and employment type take the editor's display values as they are.
        var updated = selected with
        {
            Name = payroll.PayrollEmployeeDisplayName,
            DisplayReference = payroll.PayrollEmployeeNumberDisplay,
            Status = payroll.PayrollEmployeeStatusDisplay,
            SentState = DisplayIfSet(payroll.PayrollEmployeeStartDate, selected.SentState),
            PaymentState = DisplayIfSet(payroll.PayrollEmployeeEmail, selected.PaymentState),
            AmountPaid = payroll.PayrollEmployeeEmploymentTypeDisplay,
            CapabilityState = "Local overlay",
            LocalOverlayCount = Math.Max(selected.LocalOverlayCount, 1)
        };

        // When the selected row is no longer in the grid, only the selection is updated.
        var index = workspace.Rows.IndexOf(selected);
        if (index >= 0)
        {
            workspace.Rows[index] = updated;
        }

        setSelectedReferenceDetailRow(updated);
        setSelectedWorkItemRow(updated);
        notifyWorkItemPagingChanged();
    }

    /// <summary>
    /// Rewrites one employee's grid row from a payload, or, when the payload is null, puts back the
    /// row captured as imported. Then it re-points the selection at the new row if that employee
    /// was selected.
    /// </summary>
    private void UpdateRowOverlayState(
        string sourceEmployeeId,
        string capabilityState,
        int overlayCount,
        IReadOnlyDictionary<string, string>? payload)
    {
        // A missing section or an employee that has no row in the grid makes this a no-op. The
        // caller's dictionaries are still updated.
        if (!sections().TryGetValue(PayrollEmployeesSectionKey, out var workspace))
        {
            return;
        }

        var row = workspace.Rows.FirstOrDefault(item => string.Equals(item.Reference, sourceEmployeeId, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return;
        }

        // The row property names do not match their meaning here. SentState holds the start date,
        // PaymentState the email and AmountPaid the employment type. An empty payload value
        // replaces the row value for all fields except Name. A null payload restores the row as
        // imported.
        importedRows.TryAdd(sourceEmployeeId, row);
        // Since TryAdd above ensures an entry exists, a null payload always restores the stored
        // imported row and drops it from importedRows. The next overlay captures the row again.
        var updated = payload is null && importedRows.Remove(sourceEmployeeId, out var imported)
            ? imported with { CapabilityState = capabilityState, LocalOverlayCount = overlayCount }
            : row with
        {
            Name = payload is null ? row.Name : DisplayIfSet(ReadOverlayString(payload, "displayName", row.Name), row.Name),
            DisplayReference = payload is null ? row.RowReferenceDisplay : ReadOverlayString(payload, "employeeNumber", row.RowReferenceDisplay),
            Status = payload is null ? row.Status : ReadOverlayString(payload, "status", row.Status),
            SentState = payload is null ? row.SentState : ReadOverlayString(payload, "startDate", row.SentState),
            PaymentState = payload is null ? row.PaymentState : ReadOverlayString(payload, "email", row.PaymentState),
            AmountPaid = payload is null ? row.AmountPaid : ReadOverlayString(payload, "employmentType", row.AmountPaid),
            CapabilityState = capabilityState,
            LocalOverlayCount = overlayCount
        };
        // Rows are immutable records, so the list slot is replaced with the new instance.
        workspace.Rows[workspace.Rows.IndexOf(row)] = updated;
        var selected = selectedReferenceDetailRow();
        // The selection check compares by value and also by reference id. The selected row is
        // re-pointed even when its other fields changed since it was selected.
        if (selected == row || string.Equals(selected?.Reference, sourceEmployeeId, StringComparison.OrdinalIgnoreCase))
        {
            setSelectedReferenceDetailRow(updated);
            setSelectedWorkItemRow(updated);
        }

        notifyWorkItemPagingChanged();
    }

    /// <summary>
    /// Every editor field is written, even when blank, so a saved overlay always replaces all
    /// fields. displayName is the only value stored without Clean.
    /// </summary>
    private Dictionary<string, string> BuildPayload()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["displayName"] = payroll.PayrollEmployeeDisplayName,
            ["firstName"] = Clean(payroll.PayrollEmployeeFirstName),
            ["lastName"] = Clean(payroll.PayrollEmployeeLastName),
            ["preferredName"] = Clean(payroll.PayrollEmployeePreferredName),
            ["employeeNumber"] = Clean(payroll.PayrollEmployeeNumber),
            ["email"] = Clean(payroll.PayrollEmployeeEmail),
            ["phone"] = Clean(payroll.PayrollEmployeePhone),
            ["address"] = Clean(payroll.PayrollEmployeeAddress),
            ["emergencyContact"] = Clean(payroll.PayrollEmployeeEmergencyContact),
            ["employmentType"] = Clean(payroll.PayrollEmployeeEmploymentType),
            ["department"] = Clean(payroll.PayrollEmployeeDepartment),
            ["role"] = Clean(payroll.PayrollEmployeeRole),
            ["manager"] = Clean(payroll.PayrollEmployeeManager),
            ["status"] = Clean(payroll.PayrollEmployeeStatus),
            ["startDate"] = Clean(payroll.PayrollEmployeeStartDate),
            ["endDate"] = Clean(payroll.PayrollEmployeeEndDate),
            ["payrollCalendar"] = Clean(payroll.PayrollEmployeePayrollCalendar),
            ["salary"] = Clean(payroll.PayrollEmployeeSalary),
            ["hourlyRate"] = Clean(payroll.PayrollEmployeeHourlyRate),
            ["payFrequency"] = Clean(payroll.PayrollEmployeePayFrequency),
            ["payTemplate"] = Clean(payroll.PayrollEmployeePayTemplate),
            ["earningsRate"] = Clean(payroll.PayrollEmployeeEarningsRate),
            ["deductions"] = Clean(payroll.PayrollEmployeeDeductions),
            ["leaveAccruals"] = Clean(payroll.PayrollEmployeeLeaveAccruals),
            ["superConfiguration"] = Clean(payroll.PayrollEmployeeSuperConfiguration),
            ["taxCategory"] = Clean(payroll.PayrollEmployeeTaxCategory),
            ["taxScale"] = Clean(payroll.PayrollEmployeeTaxScale),
            ["taxIdentifier"] = Clean(payroll.PayrollEmployeeTaxIdentifier),
            ["residency"] = Clean(payroll.PayrollEmployeeResidency),
            ["declarationStatus"] = Clean(payroll.PayrollEmployeeDeclarationStatus),
            ["accountName"] = Clean(payroll.PayrollEmployeeAccountName),
            ["bsb"] = Clean(payroll.PayrollEmployeeBsb),
            ["accountNumber"] = Clean(payroll.PayrollEmployeeAccountNumber),
            ["splitPayments"] = Clean(payroll.PayrollEmployeeSplitPayments),
            ["leaveAdjustments"] = Clean(payroll.PayrollEmployeeLeaveAdjustments),
            ["note"] = Clean(payroll.PayrollEmployeeNoteText)
        };
    }

    /// <summary>
    /// Whitespace-only input becomes empty so that stored blanks are all the same. Other input is
    /// trimmed.
    /// </summary>
    private static string Clean(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Unlike Clean, blank input gives the fallback instead of an empty string.
    /// </summary>
    private static string DisplayIfSet(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Returns the fallback when the JSON cannot be parsed, the key is missing, or the value is not
    /// a JSON string; a numeric value, for example, also falls back.
    /// </summary>
    private static string ReadPayrollAuditPayloadValue(string payloadJson, string key, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? fallback
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
