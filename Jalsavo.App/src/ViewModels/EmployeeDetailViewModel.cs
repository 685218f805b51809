/*
 * Implements the command handlers of a payroll employee detail view. Each [RelayCommand] method
 * reads the selection and editor state on the shell view model, writes status text and flags on
 * the payroll view model, and records changes as local overlays through
 * shell.SavePayrollEmployeeOverlay. Guarded commands stop with a status message when no reference
 * detail row is selected. Changing commands end with shell.NotifyPayrollEmployeeDetailChanged,
 * while the navigation and close commands only clear the modal and edit-mode flags. Editing runs
 * as hydrate, edit and validate, then save, discard or cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;

#nullable enable
namespace Jalsavo.App.ViewModels;

public sealed partial class EmployeeDetailViewModel
{
    /// <summary>
    /// Holds the overlay and validation status text, the editor title and subtitle, the note input
    /// and the modal and edit-mode flags that these commands set.
    /// </summary>
    private readonly PayrollWorkspaceViewModel payroll;
    /// <summary>
    /// Owns the selected row, editor hydration, validation and overlay persistence; the commands
    /// here only sequence its calls.
    /// </summary>
    private readonly MainWindowViewModel shell;

    public EmployeeDetailViewModel(PayrollWorkspaceViewModel payroll, MainWindowViewModel shell)
    {
        this.payroll = payroll;
        this.shell = shell;
    }

    [RelayCommand]
    private void EditPayrollEmployee()
    {
        if (shell.SelectedReferenceDetailRow is null)
        {
            payroll.PayrollEmployeeOverlayStatus = "Select a payroll employee before editing.";
            return;
        }

        // Fields are hydrated from the selected row before edit mode is switched on, so the editor
        // opens with that row's values rather than leftovers from an earlier edit.
        shell.HydratePayrollEmployeeEditorFields(shell.SelectedReferenceDetailRow);
        payroll.IsPayrollEmployeeEditMode = true;
        payroll.PayrollEmployeeEditorTitle = "Edit " + payroll.PayrollEmployeeDisplayName;
        payroll.PayrollEmployeeEditorSubtitle = "Editing local payroll employee fields. Imported payroll source evidence remains unchanged.";
        payroll.PayrollEmployeeOverlayStatus = "Edit payroll employee fields, then save a local overlay revision.";
        payroll.PayrollEmployeeValidationStatus = "Ready.";
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void AddPayrollEmployeeNote()
    {
        if (shell.SelectedReferenceDetailRow is null)
        {
            payroll.PayrollEmployeeOverlayStatus = "Select a payroll employee before adding a note.";
            return;
        }

        // A blank or whitespace-only note is replaced by a default "Review note for" text with the
        // display name, so this command always saves a note once a row is selected.
        if (string.IsNullOrWhiteSpace(payroll.PayrollEmployeeNoteText))
        {
            payroll.PayrollEmployeeNoteText = "Review note for " + payroll.PayrollEmployeeDisplayName;
        }

        shell.SavePayrollEmployeeOverlay("note", payroll.PayrollEmployeeNoteText.Trim(), "Active");
        // The input is cleared only after the trimmed text has been passed to the save.
        payroll.PayrollEmployeeNoteText = string.Empty;
        payroll.PayrollEmployeeOverlayStatus = "Local payroll note saved. Source employee evidence was not changed.";
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void MarkPayrollEmployeeReviewed()
    {
        if (shell.SelectedReferenceDetailRow is null)
        {
            payroll.PayrollEmployeeOverlayStatus = "Select a payroll employee before marking it reviewed.";
            return;
        }
        shell.SavePayrollEmployeeOverlay("reviewState", "Reviewed", "Active");
        payroll.PayrollEmployeeOverlayStatus = payroll.PayrollEmployeeDisplayName + " marked reviewed as a local payroll overlay.";
        shell.DraftWorkflowStatus = payroll.PayrollEmployeeOverlayStatus;
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void ViewPayrollEmployeePayslips()
    {
        // Both the modal and edit mode are closed before the section switch; unlike the editing
        // commands, no detail-changed notification follows.
        payroll.IsPayrollEmployeeDetailModalOpen = false;
        payroll.IsPayrollEmployeeEditMode = false;
        shell.SetCurrentSection("Payroll:Payslips");
        shell.DraftWorkflowStatus = "Opened Payslips for payroll review. Use search/filter to isolate " + payroll.PayrollEmployeeDisplayName + ".";
    }

    [RelayCommand]
    private void ViewPayrollEmployeePayRuns()
    {
        payroll.IsPayrollEmployeeDetailModalOpen = false;
        payroll.IsPayrollEmployeeEditMode = false;
        shell.SetCurrentSection("Payroll:Pay Runs");
        shell.DraftWorkflowStatus = "Opened Pay Runs for payroll review. Use search/filter to isolate pay runs involving " + payroll.PayrollEmployeeDisplayName + ".";
    }

    [RelayCommand]
    private void MorePayrollEmployeeActions()
    {
        shell.ShowInvoiceActionNotice("Payroll employee actions", "Create pay run, approve leave, email payslip, and payroll write-back are planned workflow actions. Local notes, review state, and editable employee overlays are available in this phase.");
    }

    [RelayCommand]
    private void SavePayrollEmployeeDraft()
    {
        // Unlike the other saves, this one has no selection guard; it relies on the validator
        // alone and stops if that returns false.
        if (!shell.ValidatePayrollEmployeeEditor()) return;
        shell.SavePayrollEmployeeOverlay("draft", "Draft saved", "Active");
        payroll.PayrollEmployeeOverlayStatus = "Payroll employee draft saved as a local overlay. Imported employee evidence was not changed.";
        shell.DraftWorkflowStatus = payroll.PayrollEmployeeOverlayStatus;
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void ValidatePayrollEmployee()
    {
        // Runs the validator only for its side effects; the result is discarded and nothing is
        // saved.
        _ = shell.ValidatePayrollEmployeeEditor();
    }

    [RelayCommand]
    private void SavePayrollEmployeeChanges()
    {
        if (shell.SelectedReferenceDetailRow is null)
        {
            payroll.PayrollEmployeeValidationStatus = "Select a payroll employee before saving.";
            return;
        }
        // Validation runs after the selection guard, so a missing row is reported in the
        // validation status without calling the validator.
        if (!shell.ValidatePayrollEmployeeEditor()) return;
        shell.SavePayrollEmployeeOverlay("editableFields", "Saved employee fields", "Active");
        // The row is updated after the overlay is saved, and the title and subtitle below are read
        // afterwards, so they take whatever display values those calls leave.
        shell.UpdateSelectedPayrollEmployeeRow();
        payroll.IsPayrollEmployeeEditMode = false;
        payroll.PayrollEmployeeEditorTitle = payroll.PayrollEmployeeDisplayName;
        payroll.PayrollEmployeeEditorSubtitle = "Payroll / Employees / " + payroll.PayrollEmployeeNumberDisplay;
        payroll.PayrollEmployeeOverlayStatus = "Payroll employee changes saved as a local overlay. Imported source evidence remains unchanged.";
        shell.DraftWorkflowStatus = payroll.PayrollEmployeeOverlayStatus;
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void DiscardPayrollEmployeeChanges()
    {
        if (shell.SelectedReferenceDetailRow is null)
        {
            payroll.PayrollEmployeeOverlayStatus = "Select a payroll employee before discarding changes.";
            return;
        }
        // The discard is recorded as an overlay with state Discarded rather than deleted; the
        // cache for this reference is then refreshed before the fields are rehydrated, so the
        // editor reloads only after the discard is recorded.
        shell.SavePayrollEmployeeOverlay("editableFields", "Discarded employee field overlay", "Discarded");
        shell.RefreshPayrollEmployeeOverlayCache(shell.SelectedReferenceDetailRow.Reference);
        shell.HydratePayrollEmployeeEditorFields(shell.SelectedReferenceDetailRow);
        payroll.IsPayrollEmployeeEditMode = false;
        payroll.PayrollEmployeeEditorTitle = payroll.PayrollEmployeeDisplayName;
        payroll.PayrollEmployeeEditorSubtitle = "Payroll / Employees / " + payroll.PayrollEmployeeNumberDisplay;
        payroll.PayrollEmployeeOverlayStatus = "Local payroll employee edit overlay discarded. Source evidence was not changed.";
        shell.DraftWorkflowStatus = payroll.PayrollEmployeeOverlayStatus;
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void CancelPayrollEmployeeEdit()
    {
        // Cancel saves no overlay; without a selection it still leaves edit mode and resets both
        // status texts.
        if (shell.SelectedReferenceDetailRow is not null)
        {
            shell.HydratePayrollEmployeeEditorFields(shell.SelectedReferenceDetailRow);
            payroll.PayrollEmployeeEditorTitle = payroll.PayrollEmployeeDisplayName;
            payroll.PayrollEmployeeEditorSubtitle = "Payroll / Employees / " + payroll.PayrollEmployeeNumberDisplay;
        }
        payroll.IsPayrollEmployeeEditMode = false;
        payroll.PayrollEmployeeValidationStatus = "Ready.";
        payroll.PayrollEmployeeOverlayStatus = "Payroll employee edit cancelled. No source evidence was changed.";
        shell.NotifyPayrollEmployeeDetailChanged();
    }

    [RelayCommand]
    private void ClosePayrollEmployeeDetailModal()
    {
        // Sensitive reveal state is cleared before the modal flag drops, so closing the modal also
        // ends any reveal.
        shell.ClearPayrollSensitiveRevealState();
        payroll.IsPayrollEmployeeDetailModalOpen = false;
        payroll.IsPayrollEmployeeEditMode = false;
    }
}
