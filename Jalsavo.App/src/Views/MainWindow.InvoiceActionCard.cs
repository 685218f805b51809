/*
 * Builds the controls that show invoice action menu entries and sync status pills, plus a
 * horizontal wrap-panel template to lay such items out. The card and pill carry no data of their
 * own: their bindings have no source, so they resolve by property name (Category, Title,
 * Description; Label, ToolTip) against whatever data context they are placed under. Theme brushes
 * are looked up from resources when each control is built.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Jalsavo.Contracts;
using Jalsavo.Application;
using Jalsavo.Domain;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Integration.Xero;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Reporting;
using Jalsavo.App.ReconcileWorkspace;
using Jalsavo.App.ViewModels;
using Duende.IdentityModel.OidcClient;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private Control BuildInvoiceActionMenuCard()
    {
        var card = new Border
        {
            Width = 240d,
            Margin = new Thickness(0d, 0d, 10d, 8d)
        };
        card.Classes.Add("invoice-action-menu-card");
        // The tooltip binds the same Description that the body text shows, so the full text is
        // also available on hover.
        card.Bind(ToolTip.TipProperty, new Binding("Description"));

        var content = new StackPanel { Spacing = 4d };
        card.Child = content;

        var kicker = new TextBlock();
        kicker.Bind(TextBlock.TextProperty, new Binding("Category"));
        kicker.Classes.Add("section-kicker");
        content.Children.Add(kicker);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        // The brush is resolved once and assigned, not bound, so a later resource change does not
        // update it; if the key is missing or isn't a brush, Foreground stays unset and inherited
        // or styled values apply.
        if (this.TryFindResource("PrimaryTextBrush", out var primaryBrush) && primaryBrush is IBrush primary)
        {
            title.Foreground = primary;
        }
        content.Children.Add(title);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        description.FontSize = 11d;
        description.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(description);

        return card;
    }

    /// <summary>
    /// Returns a factory rather than a panel, so each items control using it gets its own new
    /// WrapPanel.
    /// </summary>
    private static ITemplate<Panel?> CreateHorizontalWrapItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new WrapPanel();
            // Setting orientation at template priority rather than as a local value lets a local
            // value set on the panel later still override it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        });
    }

    private Control BuildSyncStatusPill()
    {
        var pill = new Border
        {
            Margin = new Thickness(0d, 0d, 6d, 6d)
        };
        pill.Classes.Add("status-pill");
        pill.Classes.Add("sync");
        pill.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        var label = new TextBlock();
        pill.Child = label;
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Same lookup rule as the card title: if the accent brush is absent, the label keeps
        // whatever foreground the status-pill and sync styles give it.
        if (this.TryFindResource("AccentBlueBrush", out var accentBrush) && accentBrush is IBrush accent)
        {
            label.Foreground = accent;
        }
        label.FontSize = 11d;
        label.FontWeight = FontWeight.SemiBold;

        return pill;
    }
}
