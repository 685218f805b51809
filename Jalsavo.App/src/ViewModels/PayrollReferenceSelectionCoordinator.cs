/*
 * Routes a clicked payroll row to one of two detail views and refills the shell state those views
 * read. The employees surface opens the employee editor modal; every other payroll surface opens
 * the generic reference detail modal. Both paths first clear contact and item detail state and
 * close the other modals. They then rebuild the current section's detail metrics from
 * PayrollReferenceDetailMetricFactory, replace its inspector events with five fixed entries and
 * set the workflow status. Each path ends with a change notification to the shell.
 */
namespace Jalsavo.App.ViewModels;

internal sealed class PayrollReferenceSelectionCoordinator
{
    /// <summary>
    /// All state lives on the shell and this class keeps none of its own, so each selection
    /// overwrites whatever the previous one set.
    /// </summary>
    private readonly MainWindowViewModel _shell;

    public PayrollReferenceSelectionCoordinator(MainWindowViewModel shell)
    {
        _shell = shell;
    }

    internal void Select(WorkItemRowViewModel row)
    {
        // An exact, case-sensitive match; only this key takes the employee editor path.
        if (_shell.CurrentSection.WorkspaceKey == "Payroll:Employees")
        {
            OpenEmployeeDetail(row);
            return;
        }

        // Resets contact and item selections and closes every other detail modal, so only the
        // reference modal ends up marked open.
        _shell.SelectedContactSourceDocument = null;
        _shell.SelectedItemSourceDocument = null;
        _shell.ContactActivityRows.Clear();
        _shell.ItemActivityRows.Clear();
        _shell.IsContactDetailModalOpen = false;
        _shell.IsItemDetailModalOpen = false;
        _shell.Payroll.IsPayrollEmployeeDetailModalOpen = false;
        // The row is stored before Build runs below, so anything Build reads from the shell's
        // selection already sees this row.
        _shell.SelectedReferenceDetailRow = row;
        _shell.IsReferenceDetailModalOpen = true;

        // Rebuilt in place: the previous row's metrics are removed and the factory's sequence is
        // enumerated once into the same collection.
        _shell.CurrentSection.DetailMetrics.Clear();
        foreach (var metric in PayrollReferenceDetailMetricFactory.Build(_shell, row))
        {
            _shell.CurrentSection.DetailMetrics.Add(metric);
        }

        _shell.CurrentSection.InspectorEvents.Clear();
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Source evidence", row.Reference + " is imported/projection evidence. Source payroll payloads are read-only.", row.SourceStatus));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Sensitive data", PayrollReferenceDetailMetricFactory.SensitiveHandlingForSurface(_shell.CurrentSection.WorkspaceKey), "Masked by default"));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Local overlay", "Local payroll notes and review state are overlays; imported evidence is not mutated.", row.LocalOperationalStatus));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Sync/mapping", row.RemoteSyncStatus, "Mapping state"));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Capability", PayrollReferenceDetailMetricFactory.CapabilityExplanation(row), row.CapabilityState));
        _shell.DraftWorkflowStatus = row.Reference + " selected in " + _shell.CurrentSection.Title + ". Payroll evidence is read-only; sensitive fields remain masked until an audited Reveal action.";
        // The notification comes last, after every property and collection holds its new value.
        _shell.NotifyReferenceDetailModalChanged();
    }

    private void OpenEmployeeDetail(WorkItemRowViewModel row)
    {
        _shell.SelectedContactSourceDocument = null;
        _shell.SelectedItemSourceDocument = null;
        _shell.ContactActivityRows.Clear();
        _shell.ItemActivityRows.Clear();
        _shell.IsContactDetailModalOpen = false;
        _shell.IsItemDetailModalOpen = false;
        _shell.IsReferenceDetailModalOpen = false;
        // The row is kept as the selected reference row even though the reference modal stays
        // closed.
        _shell.SelectedReferenceDetailRow = row;

        // Editor fields are filled from the row before edit mode is reset, and before the Payroll
        // display name and number are read for the title and subtitle below.
        _shell.HydratePayrollEmployeeEditorFields(row);
        _shell.Payroll.IsPayrollEmployeeEditMode = false;
        _shell.Payroll.IsPayrollEmployeeDetailModalOpen = true;

        _shell.CurrentSection.DetailMetrics.Clear();
        foreach (var metric in PayrollReferenceDetailMetricFactory.Build(_shell, row))
        {
            _shell.CurrentSection.DetailMetrics.Add(metric);
        }

        _shell.CurrentSection.InspectorEvents.Clear();
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Source evidence", row.RowReferenceDisplay + " is imported payroll employee evidence. Source payroll payloads are read-only.", row.SourceStatus));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Sensitive data", "DOB, tax identifiers, personal address, bank details, pay rates, and payslips are masked by default.", "Masked by default"));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Local overlay", _shell.Payroll.PayrollEmployeeOverlayState, _shell.Payroll.PayrollEmployeeLocalOverlayBadge));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Sync/mapping", row.RemoteSyncStatus, "Mapping state"));
        _shell.CurrentSection.InspectorEvents.Add(new InspectorEventViewModel("Capability", "Employee maintenance is captured as local payroll overlay until canonical payroll persistence/write-back lands.", row.CapabilityState));
        _shell.Payroll.PayrollEmployeeEditorTitle = _shell.Payroll.PayrollEmployeeDisplayName;
        _shell.Payroll.PayrollEmployeeEditorSubtitle = "Payroll / Employees / " + _shell.Payroll.PayrollEmployeeNumberDisplay;
        _shell.Payroll.PayrollEmployeeOverlayStatus = "Payroll employee ready for review. Source evidence is preserved; edits are local payroll overlays.";
        _shell.Payroll.PayrollEmployeeValidationStatus = "Ready.";
        _shell.DraftWorkflowStatus = row.RowReferenceDisplay + " opened as an operational payroll employee record.";
        _shell.NotifyPayrollEmployeeDetailChanged();
    }
}
