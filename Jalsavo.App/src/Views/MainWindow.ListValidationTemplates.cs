/*
 * Supplies code-built templates: one lays out a list entry as a title, kicker, summary and detail;
 * another lays out a validation message as a title, code and message inside a styled border; a
 * third gives a horizontal wrap panel for items. Both item templates ignore the item they are
 * given and build fresh controls, so values arrive only through name-based bindings against the
 * data context of each built control.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Layout;
using Jalsavo.App.Infrastructure;
using Jalsavo.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the window's markup; named controls from it exist only after this call.
        InitializeComponent();
    }

    /// <summary>
    /// The generic argument matches any object, and if a bound property name is absent from the
    /// item, that text stays empty.
    /// </summary>
    internal static readonly IDataTemplate ListItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildListItem());

    internal static readonly IDataTemplate ValidationMessageTemplate =
        new FuncDataTemplate<object>((_, _) => BuildValidationMessage());

    /// <summary>
    /// Each call makes a new panel, so every host gets its own instance rather than sharing one.
    /// </summary>
    internal static readonly ITemplate<Panel?> WrapItemsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static Control BuildListItem()
    {
        var panel = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var kicker = new TextBlock();
        // Without column 1 the kicker would sit in column 0 on top of the title.
        Grid.SetColumn(kicker, 1);
        kicker.Bind(TextBlock.TextProperty, new Binding("Kicker"));
        kicker.Classes.Add("section-kicker");
        header.Children.Add(kicker);

        panel.Children.Add(header);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Classes.Add("muted");
        panel.Children.Add(summary);

        var detail = new TextBlock
        {
            FontSize = 11
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        panel.Children.Add(detail);

        return panel;
    }

    private static Control BuildValidationMessage()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 5, 0, 0)
        };
        // Colours and padding come from styles matching this class, not from properties set here.
        border.Classes.Add("validation-message");

        var panel = new StackPanel
        {
            Spacing = 3
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var code = new TextBlock();
        Grid.SetColumn(code, 1);
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        code.Classes.Add("section-kicker");
        header.Children.Add(code);

        panel.Children.Add(header);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Classes.Add("muted");
        panel.Children.Add(message);

        // The border is the template's root, so its top margin spaces consecutive messages.
        border.Child = panel;
        return border;
    }
}
