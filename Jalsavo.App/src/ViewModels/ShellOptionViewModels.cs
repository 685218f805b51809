/*
 * Immutable option and row records that the shell's pickers, lists and settings pages bind to, one
 * mutable invoice line, and two lookups that turn a ListHarnessKind into a text key and a renderer
 * contract. The records only shape display text from their own fields. The invoice line raises
 * change notifications through generated properties and works out its amount from two of them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// One company file on the start screen's recent list; Exists is read when the list is built.
/// </summary>
public sealed record CompanyFileOptionViewModel(string Name, string Location, DateTimeOffset? LastOpened)
{
    /// <summary>
    /// DisplayName and FilePath give the positional Name and Location second names, so bindings can
    /// use either one.
    /// </summary>
    public string DisplayName => Name;

    public string FilePath => Location;

    /// <summary>
    /// This is computed, not stored, so it checks the disk on every read and can change while the
    /// record lives.
    /// </summary>
    public bool Exists => File.Exists(Location);

    /// <summary>
    /// A known open time takes priority and is shown in local time. Without one, the text separates
    /// a file that was never opened from one missing on disk, which means a second disk check
    /// through Exists.
    /// </summary>
    public string LastOpenedText => LastOpened is { } opened
        ? "Last opened " + opened.ToLocalTime().ToString("d MMM yyyy HH:mm")
        : Exists ? "Not opened yet" : "File not found";
}

public sealed record DraftDocumentTypeOptionViewModel(string DocumentType, string Label);

public sealed record InvoiceAccountOptionViewModel(string Code, string Name, string Type)
{
    /// <summary>
    /// Code and name are joined by one space; for example, code 200 and name Sales give "200
    /// Sales".
    /// </summary>
    public string DisplayName => $"{Code} {Name}";
}

public sealed record InvoiceTaxRateOptionViewModel(string TaxType, string Name, string RateText, decimal Rate)
{
    /// <summary>
    /// The label is built from Name and RateText only, for example "Zero rated (0%)". The numeric
    /// Rate is not used here.
    /// </summary>
    public string DisplayName => $"{Name} ({RateText})";
}

public sealed record InvoiceUnitOptionViewModel(string Code, string Label);

public sealed record InvoiceTemplateOptionViewModel(
    string TemplateId,
    string TemplateName,
    string PrimaryColor,
    string SecondaryColor,
    string AccentColor,
    string LayoutDensity);

public sealed record InvoiceTemplatePreviewScenarioViewModel(string ScenarioId, string Name, string Detail);

public sealed record SettingsWorkspaceGroupViewModel(string Title, string Description, IReadOnlyList<SettingsWorkspaceItemViewModel> Items);

public sealed record SettingsWorkspaceItemViewModel(string Label, string Value, string Detail, string Tone);

public sealed record ListHarnessRendererContract(ListHarnessKind Kind, string Key);

public static class ListHarnessCatalog
{
    /// <summary>
    /// Unspecified maps to an empty key. Every other kind uses its enum member name, so renaming a
    /// member changes its key.
    /// </summary>
    public static string Key(ListHarnessKind kind) => kind == ListHarnessKind.Unspecified ? string.Empty : kind.ToString();
}

public static class ListHarnessRendererCatalog
{
    /// <summary>
    /// Unspecified gives null, meaning no renderer. Every other kind gets a new contract on each
    /// call, and its Key always equals ListHarnessCatalog.Key for that kind.
    /// </summary>
    public static ListHarnessRendererContract? Find(ListHarnessKind kind) =>
        kind == ListHarnessKind.Unspecified ? null : new ListHarnessRendererContract(kind, ListHarnessCatalog.Key(kind));
}

public sealed record DraftWorkflowRowViewModel(Guid DraftId, string DocumentType, string Reference, string ContactName, string Status, decimal Total, bool IsPosted);

public sealed partial class InvoiceDraftLineViewModel : ObservableObject
{
    [ObservableProperty] private string _description = string.Empty;
    /// <summary>
    /// New lines start at quantity one, so a line that has just been added is priced at its unit
    /// price.
    /// </summary>
    [ObservableProperty] private decimal _quantity = 1m;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private string _accountCode = string.Empty;
    [ObservableProperty] private string _taxType = string.Empty;
    [ObservableProperty] private decimal _taxRate;

    [ObservableProperty] private bool _isVatDerived;

    /// <summary>
    /// This is computed on each read and carries no ObservableProperty attribute. Tax is left out;
    /// for example, quantity 3 at 12.50 gives 37.50.
    /// </summary>
    public decimal LineAmount => Quantity * UnitPrice;
}

public sealed record DashboardActivityRowViewModel(string DocumentKey, string Title);
