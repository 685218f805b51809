/*
 * Holds the editable text and mode flags for project time entries, expenses, billing intents,
 * assignment, reference review and asset editing. The MVVM Toolkit source generator turns each
 * field into a public property that raises change notifications. Numbers are kept as strings, so
 * any numeric use must parse them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The generator strips the underscore and capitalises the name, so this becomes
    /// ProjectTimeDescription; the class must stay partial for that generated code to merge in.
    /// </summary>
    [ObservableProperty]
    private string _projectTimeDescription = string.Empty;

    /// <summary>
    /// Duration starts as the text "0" rather than empty, so a fresh form shows a number.
    /// </summary>
    [ObservableProperty]
    private string _projectTimeDuration = "0";

    [ObservableProperty]
    private string _projectTimeDate = string.Empty;

    [ObservableProperty]
    private string _projectTimeRate = string.Empty;

    [ObservableProperty]
    private string _projectExpenseDescription = string.Empty;

    [ObservableProperty]
    private string _projectExpenseDate = string.Empty;

    [ObservableProperty]
    private string _projectExpenseSupplier = string.Empty;

    /// <summary>
    /// Expense amount starts as "0.00", as does the billing amount below.
    /// </summary>
    [ObservableProperty]
    private string _projectExpenseAmount = "0.00";

    /// <summary>
    /// The billing kind defaults to the literal "fixed_fee"; any code comparing this value must
    /// match that spelling exactly.
    /// </summary>
    [ObservableProperty]
    private string _projectBillingIntentKind = "fixed_fee";

    [ObservableProperty]
    private string _projectBillingIntentAmount = "0.00";

    [ObservableProperty]
    private string _projectBillingIntentNote = string.Empty;

    [ObservableProperty]
    private string _projectAssignTo = string.Empty;

    [ObservableProperty]
    private string _projectAssignVisibility = "shared";

    /// <summary>
    /// A bool field starts false without an initializer; the explicit false on the asset flag below
    /// gives the same value.
    /// </summary>
    [ObservableProperty]
    private bool _isReferenceReviewEditMode;

    [ObservableProperty]
    private string _referenceReviewStatus = "";

    [ObservableProperty]
    private string _referenceReviewState = "";

    [ObservableProperty]
    private string _referenceDefaultAccountCode = "";

    [ObservableProperty]
    private string _referenceDefaultTaxType = "";

    [ObservableProperty]
    private string _referenceMappingNote = "";

    [ObservableProperty]
    private bool _isAssetEditMode = false;

    [ObservableProperty]
    private string _assetEditorStatus = "";

    [ObservableProperty]
    private string _assetEditName = "";

    [ObservableProperty]
    private string _assetEditNumber = "";

    [ObservableProperty]
    private string _assetEditCategory = "";

    [ObservableProperty]
    private string _assetEditStatus = "";

    /// <summary>
    /// Asset cost, book value and the other asset figures start empty, unlike the project amounts,
    /// which start at "0.00".
    /// </summary>
    [ObservableProperty]
    private string _assetEditCost = "";

    [ObservableProperty]
    private string _assetEditBookValue = "";

    [ObservableProperty]
    private string _assetEditDepreciation = "";

    [ObservableProperty]
    private string _assetEditPurchaseDate = "";

    [ObservableProperty]
    private string _assetEditDepreciationMethod = "";

    [ObservableProperty]
    private string _assetEditResidualValue = "";

    [ObservableProperty]
    private string _assetEditUsefulLife = "";

    [ObservableProperty]
    private string _assetEditOwner = "";

}
