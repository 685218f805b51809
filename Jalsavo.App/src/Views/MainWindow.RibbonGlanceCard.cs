/*
 * Builds the main window's ribbon area and its glance card in code, using compiled bindings in
 * place of markup. Most bindings read MainViewModel properties from the inherited DataContext
 * through INotifyPropertyChanged accessors, so the controls update whenever those properties
 * change. The ribbon column stacks a section title over a clickable bar whose height and colour
 * come from the view model. The glance card shows three lines of text on a bound background. The
 * static helpers return bare panels and a kicker text block, and they set no view-model paths of
 * their own.
 */
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Jalsavo.App.ViewModels;
using Jalsavo.Import.Qbo;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a two-row column. The top row holds the active section title. The bottom row holds a
    /// button drawn as a single coloured bar, and clicking it runs the view model's menu toggle
    /// command.
    /// </summary>
    private Control BuildRibbon()
    {
        // The first row is Auto, so it takes only the height of the title text. The second row is
        // Star, so the bar button gets all the remaining height, however tall the host is made.
        var ribbonHost = new Grid
        {
            Margin = new Thickness(4, 0, 4, 0),
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        // The title binding has no setter, so it is read-only and only flows from the view model.
        // Wrapping lets long titles take several lines inside the narrow column instead of being
        // cut off.
        ribbonHost.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder()
                    .Property(new ClrPropertyInfo(
                            nameof(MainViewModel.ActiveSectionTitle),
                            target => ((MainViewModel)target).ActiveSectionTitle,
                            null,
                            typeof(string)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()
            },
            Classes = { "muted" },
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // The button stretches to fill the star row, and its content sits at the bottom. The bar
        // therefore grows upward from a fixed baseline as ActiveSectionBarHeight rises. For
        // example, 30 gives a 42-by-30 bar on the row's bottom edge. The command is found through
        // the DataContext of the element named "Root", not through the button's own DataContext.
        // The parameter binding has no path, so it passes the button's own DataContext.
        ribbonHost.Children.Add(new Button
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            VerticalAlignment = VerticalAlignment.Stretch,
            [!ToolTip.TipProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder()
                    .Property(new ClrPropertyInfo(
                            nameof(MainViewModel.ActiveSectionTitle),
                            target => ((MainViewModel)target).ActiveSectionTitle,
                            null,
                            typeof(string)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()
            },
            [!Button.CommandProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder()
                    .ElementName(this.FindNameScope(), "Root")
                    .Property((AvaloniaProperty)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Property(new ClrPropertyInfo(
                            nameof(MainViewModel.ToggleMenuCommand),
                            target => ((MainViewModel)target).ToggleMenuCommand,
                            null,
                            typeof(object)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()
            },
            [!Button.CommandParameterProperty] = new CompiledBindingExtension(),
            Content = new Border
            {
                Width = 42,
                [!Layoutable.HeightProperty] = new CompiledBindingExtension
                {
                    Path = new CompiledBindingPathBuilder()
                        .Property(new ClrPropertyInfo(
                                nameof(MainViewModel.ActiveSectionBarHeight),
                                target => ((MainViewModel)target).ActiveSectionBarHeight,
                                null,
                                typeof(double)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()
                },
                [!Border.BackgroundProperty] = new CompiledBindingExtension
                {
                    Path = new CompiledBindingPathBuilder()
                        .Property(new ClrPropertyInfo(
                                nameof(MainViewModel.ActiveSectionAccentBrush),
                                target => ((MainViewModel)target).ActiveSectionAccentBrush,
                                null,
                                typeof(IBrush)),
                            PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build()
                },
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Bottom
            }
        });
        // The caller receives the grid as a plain Control and decides where to place it.
        return ribbonHost;
    }

    /// <summary>
    /// Returns an empty single-row UniformGrid, ready to take ribbon items as children.
    /// </summary>
    private static Control BuildRibbonPanel()
    {
        // With Rows fixed at 1 and no column count set, UniformGrid makes one column per visible
        // child and splits the width equally. For example, four children each get a quarter of the
        // width.
        var ribbon = new UniformGrid { [UniformGrid.RowsProperty] = 1 };
        // The panel is returned as a plain Control, so any caller that adds children has to know
        // the concrete type.
        return ribbon;
    }

    /// <summary>
    /// Builds a kicker label whose text is the DataContext itself, because the binding has no path.
    /// It fits cases where each item's data context is already a string. It uses the same
    /// "section-kicker" class as the glance card's first line, so one style rule covers both.
    /// </summary>
    private static Control BuildSectionKicker()
    {
        // Centring and wrapping match the ribbon title, so kickers line up under narrow ribbon
        // cells.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new CompiledBindingExtension(),
            Classes = { "section-kicker" },
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Returns an empty WrapPanel, which lays children out in a row and starts a new line when the
    /// width runs out.
    /// </summary>
    private static Control BuildSectionKickerPanel()
    {
        return new WrapPanel();
    }

    /// <summary>
    /// Builds the glance card: a bordered box holding three stacked text lines. The lines are a
    /// kicker, a semi-bold primary value with its own bound colour, and a smaller muted secondary
    /// line. The card background is also bound, so the view model can tint the whole card.
    /// </summary>
    private Control BuildGlanceCard()
    {
        // The border brush is looked up once, when the card is built. A later change to the
        // "BorderBrush" resource will not reach the card. If the resource is missing or is not a
        // brush, the "as" cast gives null. MinWidth 148 keeps the card from shrinking below that
        // width when its text is short. The right margin of 8 spaces it from whatever comes next.
        var glanceBorder = new Border
        {
            [!Border.BackgroundProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder()
                    .Property(new ClrPropertyInfo(
                            nameof(MainViewModel.GlanceCardBrush),
                            target => ((MainViewModel)target).GlanceCardBrush,
                            null,
                            typeof(IBrush)),
                        PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()
            },
            BorderBrush = this.FindResource("BorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6),
            MinWidth = 148,
            Margin = new Thickness(0, 4, 8, 0),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        // The kicker line uses the same "section-kicker" class as
                        // BuildSectionKicker but keeps the default left alignment. The StackPanel
                        // spacing of 2 is the only gap between the three lines.
                        [!TextBlock.TextProperty] = new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder()
                                .Property(new ClrPropertyInfo(
                                        nameof(MainViewModel.GlanceCardKicker),
                                        target => ((MainViewModel)target).GlanceCardKicker,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()
                        },
                        Classes = { "section-kicker" },
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder()
                                .Property(new ClrPropertyInfo(
                                        nameof(MainViewModel.GlanceCardPrimary),
                                        target => ((MainViewModel)target).GlanceCardPrimary,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()
                        },
                        [!TextBlock.ForegroundProperty] = new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder()
                                .Property(new ClrPropertyInfo(
                                        nameof(MainViewModel.GlanceCardPrimaryBrush),
                                        target => ((MainViewModel)target).GlanceCardPrimaryBrush,
                                        null,
                                        typeof(IBrush)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()
                        },
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder()
                                .Property(new ClrPropertyInfo(
                                        nameof(MainViewModel.GlanceCardSecondary),
                                        target => ((MainViewModel)target).GlanceCardSecondary,
                                        null,
                                        typeof(string)),
                                    PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build()
                        },
                        Classes = { "muted" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        // Returned as a plain Control for the caller to place.
        return glanceBorder;
    }
}
