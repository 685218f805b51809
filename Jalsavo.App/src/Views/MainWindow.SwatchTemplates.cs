/*
 * Supplies the code-built templates for a main window's colour swatch list and its KPI cards.
 * Swatches are laid out in a horizontal wrap panel, and each item becomes a small button whose
 * look, tooltip and accessibility text all come from bindings to the item. Clicking a swatch runs
 * SelectSwatchCommand from the window's DataContext, passing the item's Value.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Jalsavo.App.ViewModels;
using Jalsavo.Application.ImportWorkflow;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private static FuncTemplate<Panel?> CreateSwatchItemsPanel() =>
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Both template arguments are ignored, so every item gets a new button. Its bindings then
    /// resolve against that item as DataContext.
    /// </summary>
    private static FuncDataTemplate<object> CreateSwatchItemTemplate() =>
        new((_, _) => CreateSwatchButton());

    private static Button CreateSwatchButton()
    {
        var button = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(2)
        };
        button.Bind(Button.BorderBrushProperty, new Binding("SwatchBorderBrush"));
        // ElementName "Root" makes the command come from the window's view model rather than the
        // swatch item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSwatchCommand") { ElementName = "Root" });
        button.Bind(Button.CommandParameterProperty, new Binding("Value"));
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        button.Bind(AutomationProperties.HelpTextProperty, new Binding("AccessibleDescription"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

        // A single-cell grid stacks its children, and the ring is added second so it draws on top
        // of the fill.
        var grid = new Grid();

        var swatch = new Border
        {
            CornerRadius = new CornerRadius(3)
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
        grid.Children.Add(swatch);

        // The 26-pixel button minus its 2-pixel border leaves 22 pixels, and the 5-pixel margin
        // shrinks the ring to 12 pixels.
        var selectionRing = new Border
        {
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(2)
        };
        selectionRing.Bind(Border.BorderBrushProperty, new Binding("SelectionRingBrush"));
        selectionRing.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(selectionRing);

        button.Content = grid;
        return button;
    }

    private FuncDataTemplate<DashboardKpiCardViewModel> CreateKpiCardTemplate() =>
        new((card, _) => BuildKpiCard(card));
}
