/*
 * Tab record whose colour, border and font-weight strings switch between two styles on IsSelected.
 */
namespace Jalsavo.App.ViewModels;

public sealed record WorkspaceTabViewModel(string Name, string DisplayName, bool IsSelected, string Detail)
{
    public string Foreground => IsSelected ? "#1F6F4A" : "#53627A";

    public string BorderBrush => IsSelected ? "#2BB673" : "Transparent";

    public string FontWeight => IsSelected ? "SemiBold" : "Regular";
}
