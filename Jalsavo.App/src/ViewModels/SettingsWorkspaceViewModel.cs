using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

public sealed record SettingsWorkspaceBadgeViewModel(string Text, string Brush);

/// <summary>
/// The Settings pages over the shell's current section: its heading, its cards as badges and the
/// factory's groups. Editing goes through the shell, which holds the company and template state.
/// </summary>
public sealed class SettingsWorkspaceViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;

    public SettingsWorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        // Every member reads the current section, so a section change refreshes them all.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainWindowViewModel.CurrentSection))
            {
                // The company page edits the open company's profile, starting from the stored one.
                if (IsCompanyPage)
                {
                    _shell.LoadCompanyProfileDraft();
                }

                OnPropertyChanged(string.Empty);
            }
            else if (e.PropertyName is nameof(MainWindowViewModel.CompanyFileName))
            {
                // The invoice preview shows the company under its current name; the Overview and
                // the badges its saved profile.
                _shell.RefreshInvoiceTemplatePreview();
                OnPropertyChanged(nameof(Sections));
                OnPropertyChanged(nameof(StatusBadges));
            }
        };
    }

    public MainWindowViewModel Shell => _shell;

    public bool IsVisible => string.Equals(_shell.CurrentSection?.ModuleName, "Settings", StringComparison.Ordinal);

    public bool IsCompanyPage => IsVisible && _shell.CurrentSection.Title == "Company";

    public bool IsTemplatesPage => IsVisible && _shell.CurrentSection.Title == "Templates";

    public string SectionEyebrow => "Settings";

    public string HeaderTitle => _shell.CurrentSection?.Heading ?? string.Empty;

    public string HeaderSubtitle => _shell.CurrentSection?.Description ?? string.Empty;

    public IReadOnlyList<SettingsWorkspaceBadgeViewModel> StatusBadges => IsVisible
        ? _shell.CurrentSection.Cards.Select(card => new SettingsWorkspaceBadgeViewModel(
            $"{card.Label}: {(IsCompanyPage && _shell.CompanyHeader() is { } header ? SettingsWorkspaceFactory.CompanyBadgeValue(card, header) : card.Value)}", ToneBrush(card.Tone))).ToArray()
        : [];

    public IReadOnlyList<SettingsWorkspaceGroupViewModel> Sections => IsVisible
        ? SettingsWorkspaceFactory.BuildGroups(_shell.CurrentSection, string.Empty, _shell.CompanyHeader(), _shell.RecordsImport())
        : [];

    public void SetCurrentSection(string sectionKey) => _shell.SetCurrentSection(sectionKey);

    private static string ToneBrush(string tone) => tone switch
    {
        "success" => "#3BA37A",
        "warning" => "#DFA84A",
        "danger" => "#B91C1C",
        "info" => "#5B8DEF",
        _ => "#0F2147",
    };
}
