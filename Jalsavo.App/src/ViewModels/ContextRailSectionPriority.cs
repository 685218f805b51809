/*
 * Priorities for context rail sections, with no member at zero. Settings and other sections share
 * one number line, so ordering by value interleaves them: 5, 10, 15, 18, 20, 25.
 */
namespace Jalsavo.App.ViewModels;

public enum ContextRailSectionPriority
{
    SettingsSubsections = 5,
    SettingsSummary = 15,
    SettingsActions = 25,
    SettingsHelp = 35,
    UserControls = 10,
    DocumentSummary = 18,
    PrimaryActions = 20,
    SelectionQueue = 30,
    Summary = 40,
    Insights = 50,
    Diagnostics = 60,
}
