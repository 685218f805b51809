/*
 * Wires the payroll workspace to the open company file. The workspace and its overlay, reveal and
 * selection coordinators are built on first use. They get delegates into the shell's live state
 * and the shell's own overlay dictionaries, so both sides see the same data.
 * LoadPayrollCompanyState clears that state and refills it from the database: section rows, saved
 * employee overlays and reveal audit events. The snapshot lookups read the latest imported entity
 * snapshots, or fall back to the company import's source records.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application;
using Jalsavo.Application.Security;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The payroll workspace over the open company file: its rows from the payroll entity snapshots,
/// the employee overlays, and the audited sensitive reveals.
/// </summary>
public partial class MainWindowViewModel
{
    private const string PayrollSourceSystem = "GardeVo/Xero";

    /// <summary>
    /// These three maps are keyed by source employee id, case-insensitively. The overlay
    /// coordinator receives them and fills them, and LoadPayrollCompanyState clears them.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _payrollEmployeeOverlays = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _payrollEmployeeOverlayRevisions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _payrollEmployeeOverlayModifiedAt = new(StringComparer.OrdinalIgnoreCase);
    private PayrollWorkspaceViewModel? _payroll;
    private PayrollEmployeeOverlayCoordinator? _payrollOverlayCoordinator;
    private PayrollSensitiveRevealCoordinator? _payrollRevealCoordinator;
    private PayrollReferenceSelectionCoordinator? _payrollSelectionCoordinator;

    public PayrollWorkspaceViewModel Payroll => _payroll ??= CreatePayrollWorkspace();

    public ObservableCollection<PayrollSensitiveRevealAuditViewModel> PayrollSensitiveRevealEvents { get; } = [];

    /// <summary>
    /// Shows the first event in the collection, or a fixed message when there are none.
    /// </summary>
    public string LastPayrollSensitiveRevealSummary =>
        PayrollSensitiveRevealEvents.FirstOrDefault()?.Summary ?? "No sensitive payroll field revealed.";

    /// <summary>
    /// Throws when no company file is open. The coordinators reach it through a lambda, so the
    /// check runs at each use rather than at construction.
    /// </summary>
    private LocalCompanyFileDatabase PayrollDatabase =>
        _companyFileDatabase ?? throw new InvalidOperationException("No company file is open.");

    /// <summary>
    /// Always the local owner of the seeded demo organisation and user.
    /// </summary>
    private static JalsavoUserContext PayrollUserContext() =>
        JalsavoUserContext.LocalOwner(JalsavoDemoSeed.OrganisationId, JalsavoDemoSeed.UserId);

    private PayrollEmployeeOverlayCoordinator PayrollOverlays => _payrollOverlayCoordinator ??= new PayrollEmployeeOverlayCoordinator(
        Payroll,
        () => PayrollDatabase,
        PayrollUserContext,
        () => _sections,
        () => SelectedReferenceDetailRow,
        row => SelectedReferenceDetailRow = row,
        row => SelectedWorkItemRow = row,
        status => DraftWorkflowStatus = status,
        RefreshLocalAccountingActivityFeedRecords,
        RefreshCurrentSectionPage,
        _payrollEmployeeOverlays,
        _payrollEmployeeOverlayRevisions,
        _payrollEmployeeOverlayModifiedAt);

    private PayrollSensitiveRevealCoordinator PayrollReveals => _payrollRevealCoordinator ??= new PayrollSensitiveRevealCoordinator(
        () => PayrollDatabase,
        PayrollUserContext,
        () => CurrentSection!,
        () => SelectedReferenceDetailRow,
        PayrollSensitiveRevealEvents,
        status => DraftWorkflowStatus = status,
        ShowInvoiceActionNotice,
        RefreshPayrollSensitiveMetrics);

    /// <summary>
    /// The register's page summary and paging state follow the shell's work-item page.
    /// </summary>
    private PayrollWorkspaceViewModel CreatePayrollWorkspace()
    {
        var payroll = new PayrollWorkspaceViewModel(this);
        // Re-raises the register only when the page summary changes while a section is current.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkItemPageSummary) && CurrentSection is not null)
            {
                payroll.NotifyRegisterChanged();
            }
        };
        return payroll;
    }

    public DetailMetricViewModel CreatePayrollSensitiveMetric(string label, string maskedValue, string fieldClass, string sensitiveValue, string fieldName = null) =>
        PayrollReveals.CreateMetric(label, maskedValue, fieldClass, sensitiveValue, fieldName);

    /// <summary>
    /// The shown value of the current section's detail metric with this label.
    /// </summary>
    public string DetailMetricValue(string label, string fallback) =>
        CurrentSection?.DetailMetrics.FirstOrDefault(metric => string.Equals(metric.Label, label, StringComparison.OrdinalIgnoreCase))?.DisplayValue ?? fallback;

    /// <summary>
    /// The source XML of the newest snapshot of that payroll entity, or empty when none was imported.
    /// </summary>
    public string PayrollSnapshotRawXmlFor(string entityType, string reference)
    {
        if (_companyFileDatabase is null)
        {
            return string.Empty;
        }

        // Takes the first snapshot whose entity id equals the reference, ignoring case.
        var snapshot = LatestPayrollSnapshots(_companyFileDatabase, PayrollSourceSystem, entityType)
            .FirstOrDefault(item => string.Equals(item.EntityId, reference, StringComparison.OrdinalIgnoreCase));
        return snapshot is null ? string.Empty : PayrollEmployeeDetailHydrator.ExtractRawXml(snapshot.PayloadJson);
    }

    /// <summary>
    /// The newest payroll snapshots of that type: the latest imported company's entity snapshots or,
    /// for a company made from a backup XML, which has none, that backup's source records of the
    /// type, carried as a datapack's entity snapshots carry them.
    /// </summary>
    internal static IReadOnlyList<EntitySnapshotRecord> LatestPayrollSnapshots(LocalCompanyFileDatabase database, string sourceSystem, string entityType) =>
        database.GetLatestTemporalCompanyId() is { Length: > 0 } companyId
            ? database.LoadLatestEntitySnapshots(companyId, sourceSystem, entityType)
            : (LoadCompanyImport(database)?.SourceSnapshots ?? [])
                .Where(source => source.RecordElementName == entityType)
                .Select(source => new EntitySnapshotRecord(Guid.Empty, string.Empty, entityType, source.SourceKey, sourceSystem, source.SourceKey,
                    null, default, default, null, string.Empty, JsonSerializer.Serialize(new { source.RawXml }), null, null, null))
                .ToArray();

    [RelayCommand]
    private void RevealPayrollSensitiveMetric(DetailMetricViewModel metric) => PayrollReveals.RevealMetric(metric);

    /// <summary>
    /// Opens a payroll row: an employee in its editor, anything else in the reference detail.
    /// </summary>
    [RelayCommand]
    private void OpenPayrollReference(WorkItemRowViewModel? row)
    {
        // Acts only on a non-null row while a payroll surface is current. The selection
        // coordinator is built on first use.
        if (row is not null && CurrentSection is { IsPayrollSurface: true })
        {
            (_payrollSelectionCoordinator ??= new PayrollReferenceSelectionCoordinator(this)).Select(row);
        }
    }

    public void ClearPayrollSensitiveRevealState() => PayrollReveals.Clear();

    /// <summary>
    /// The selected employee's latest saved local note, or empty when none was saved.
    /// </summary>
    public string SelectedPayrollEmployeeNote =>
        _companyFileDatabase?.LoadPayrollEmployeeOverlays(JalsavoDemoSeed.OrganisationId.Value)
            .LastOrDefault(overlay => overlay.OverlayType == "note" && string.Equals(overlay.SourceEmployeeId, SelectedReferenceDetailRow?.Reference, StringComparison.OrdinalIgnoreCase)) is { } note
            ? PayrollEmployeeOverlayCoordinator.ReadOverlayString(PayrollEmployeeOverlayCoordinator.DeserializePayload(note.PayloadJson), "overlayDetail", string.Empty)
            : string.Empty;

    public bool HasPayrollEmployeeOverlay(string sourceEmployeeId) => _payrollEmployeeOverlays.ContainsKey(sourceEmployeeId);

    public bool TryGetPayrollEmployeeOverlayRevision(string sourceEmployeeId, out int revision) =>
        _payrollEmployeeOverlayRevisions.TryGetValue(sourceEmployeeId, out revision);

    public bool TryGetPayrollEmployeeOverlayModifiedAt(string sourceEmployeeId, out string modifiedAt) =>
        _payrollEmployeeOverlayModifiedAt.TryGetValue(sourceEmployeeId, out modifiedAt!);

    public void SavePayrollEmployeeOverlay(string overlayType, string detail, string status) =>
        PayrollOverlays.SaveOverlay(overlayType, detail, status);

    public bool ValidatePayrollEmployeeEditor() => PayrollOverlays.ValidateEditor();

    public void HydratePayrollEmployeeEditorFields(WorkItemRowViewModel row) =>
        PayrollEmployeeDetailHydrator.ApplyEditorFields(Payroll, row, _payrollEmployeeOverlays.GetValueOrDefault(row.Reference), PayrollDatabase, PayrollSourceSystem);

    public void RefreshPayrollEmployeeOverlayCache(string sourceEmployeeId) => PayrollOverlays.RefreshCache(sourceEmployeeId);

    public void UpdateSelectedPayrollEmployeeRow() => PayrollOverlays.UpdateSelectedRow();

    public void NotifyPayrollEmployeeDetailChanged() => Payroll.NotifyEmployeeDetailChanged();

    public void NotifyReferenceDetailModalChanged()
    {
        OnPropertyChanged(nameof(IsReferenceDetailModalOpen));
        OnPropertyChanged(nameof(SelectedReferenceDetailRow));
        OnPropertyChanged(nameof(CurrentSection));
    }

    /// <summary>
    /// The notice is shown only as "title: message" in the workflow status.
    /// </summary>
    public void ShowInvoiceActionNotice(string title, string message) => DraftWorkflowStatus = title + ": " + message;

    /// <summary>
    /// Fills the payroll sections from the company file's payroll snapshots and loads its saved
    /// employee overlays and reveal audit events.
    /// </summary>
    private void LoadPayrollCompanyState(LocalCompanyFileDatabase database)
    {
        // State from a previously open company is cleared before loading. Touching PayrollReveals
        // here also creates that coordinator.
        _payrollEmployeeOverlays.Clear();
        _payrollEmployeeOverlayRevisions.Clear();
        _payrollEmployeeOverlayModifiedAt.Clear();
        PayrollSensitiveRevealEvents.Clear();
        PayrollReveals.Clear();
        var auditEvents = database.LoadPayrollAuditEvents(JalsavoDemoSeed.OrganisationId.Value);
        var companyId = database.GetLatestTemporalCompanyId();
        // Section rows are filled only when a temporal company id exists. The audit event count is
        // passed along with them.
        if (!string.IsNullOrWhiteSpace(companyId))
        {
            PayrollWorkspaceHydrator.ApplyRows(database, _sections, PayrollSourceSystem, companyId, auditEvents.Count);
        }

        // Overlays and reveal events are hydrated even when no snapshot company exists.
        PayrollOverlays.HydratePersistedState(database.LoadPayrollEmployeeOverlays(JalsavoDemoSeed.OrganisationId.Value), auditEvents, PayrollSensitiveRevealEvents);
    }

    private void RefreshPayrollSensitiveMetrics()
    {
        // The metrics are rebuilt only for a payroll section with a selected row. The summary and
        // employee detail are re-raised in every case.
        if (CurrentSection is { IsPayrollSurface: true } section && SelectedReferenceDetailRow is { } row)
        {
            section.DetailMetrics.Clear();
            foreach (var metric in PayrollReferenceDetailMetricFactory.Build(this, row))
            {
                section.DetailMetrics.Add(metric);
            }
        }

        OnPropertyChanged(nameof(LastPayrollSensitiveRevealSummary));
        NotifyPayrollEmployeeDetailChanged();
    }
}
