/*
 * Immutable record of workspace panel widths and the domain rail's collapse state.
 */
namespace Jalsavo.App.ViewModels;
 
/// <summary>
/// The collapse flag defaults to false when omitted.
/// </summary>
public sealed record WorkspacePanelSettings(
    double WorkspaceNavigationRailWidth,
    double SelectorPaneWidth,
    double ContextRailWidth,
    bool IsDomainRailManuallyCollapsed = false);
