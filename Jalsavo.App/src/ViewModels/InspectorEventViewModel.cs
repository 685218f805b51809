namespace Jalsavo.App.ViewModels;

/// <summary>
///     Represents an inspector event. No Avalonia controls.
/// </summary>
public sealed record InspectorEventViewModel(string Category, string Description, string State);
