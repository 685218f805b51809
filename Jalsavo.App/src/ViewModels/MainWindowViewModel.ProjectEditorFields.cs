/*
 * Holds bindable state for the main window's contact details, project editor, project workflow
 * editor and project task and time entry, with the CommunityToolkit generator turning each marked
 * field into a property that raises change notifications. A few fields run hooks: picking an item
 * source document saves it as a default, toggling project edit mode resets or refreshes the
 * editor, and changing the workflow kind refreshes workflow state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Each marked field generates a public property without the underscore, so
    /// _contactLocationDisplay binds as ContactLocationDisplay.
    /// </summary>
    [ObservableProperty]
    private string _contactLocationDisplay;
    [ObservableProperty]
    private string _contactSinceDisplay;
    [ObservableProperty]
    private string _contactGroupDisplay;
    [ObservableProperty]
    private string _contactNotesSummaryDisplay;
    [ObservableProperty]
    private string _contactDefaultAccountsDisplay;
    [ObservableProperty]
    private string _contactTaxDefaultsDisplay;
    [ObservableProperty]
    private string _contactDocumentsSalesDisplay;
    [ObservableProperty]
    private string _contactDocumentsPurchasesDisplay;
    [ObservableProperty]
    private string _contactDocumentsPaymentsDisplay;
    [ObservableProperty]
    private string _contactHistorySummaryDisplay;
    [ObservableProperty]
    private ItemSourceDocumentViewModel? _selectedItemSourceDocument;
    /// <summary>
    /// The generated setter runs this hook only when the value differs from the current one, so
    /// reselecting the same document does not persist again; clearing the selection passes null.
    /// </summary>
    partial void OnSelectedItemSourceDocumentChanged(ItemSourceDocumentViewModel? value) => PersistItemSourceDocumentDefaultForSelectedItem(value);

    [ObservableProperty]
    private bool _isProjectEditMode;
    partial void OnIsProjectEditModeChanged(bool value)
    {
        // Leaving edit mode resets the editor and returns early, so status is only recomputed when
        // edit mode is switched on.
        if (!value)
        {
            ResetProjectEditor();
            return;
        }

        UpdateProjectEditorStatus();
    }

    [ObservableProperty]
    private string _projectEditorStatus;

    [ObservableProperty]
    private string _projectEditName;

    [ObservableProperty]
    private string _projectEditCustomer;

    [ObservableProperty]
    private string _projectEditStatus;

    /// <summary>
    /// Dates and amounts are kept as strings, so typed text is stored unparsed in these fields.
    /// </summary>
    [ObservableProperty]
    private string _projectEditStart;

    [ObservableProperty]
    private string _projectEditDue;

    [ObservableProperty]
    private string _projectEditValue;

    [ObservableProperty]
    private string _projectEditInvoiced;

    [ObservableProperty]
    private string _projectEditManager;

    [ObservableProperty]
    private string _projectEditVisibility;

    [ObservableProperty]
    private bool _isProjectWorkflowEditorOpen;

    [ObservableProperty]
    private string _projectWorkflowKind;
    /// <summary>
    /// Workflow state is recomputed on each distinct kind change.
    /// </summary>
    partial void OnProjectWorkflowKindChanged(string value) => UpdateProjectWorkflowState();

    [ObservableProperty]
    private string _projectWorkflowTitle;

    [ObservableProperty]
    private string _projectWorkflowStatus;
    [ObservableProperty]
    private string _projectTaskName;

    [ObservableProperty]
    private string _projectTaskChargeType;

    [ObservableProperty]
    private string _projectTaskEstimate;

    [ObservableProperty]
    private string _projectTaskRate;

    [ObservableProperty]
    private string _projectTimeTask;

    [ObservableProperty]
    private string _projectTimePerson;
}
