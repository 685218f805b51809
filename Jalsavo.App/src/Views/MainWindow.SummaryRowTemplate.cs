/*
 * Builds in code the data template for summary rows. Each item gets a grid holding three
 * alternative presentations: a static bordered row, a row-wide button that sends the item to
 * OpenRowCommand, and a secondary-styled button that sends it to SelectRowCommand. Their
 * visibility binds to the item's IsStaticRow, IsActivatable and IsSelectable flags. All three
 * share the label, value and caption layout from CreateRowContent. Commands resolve through the
 * DataContext of the element named "Root".
 */
using System.Text.Json;
using Jalsavo.Application.Connections.Configuration;
using Jalsavo.Application.Connections;
using Jalsavo.App.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Each read returns a new template. The factory ignores the item, so all content comes from
	/// bindings against the item as DataContext.
	/// </summary>
	internal IDataTemplate SummaryRowTemplate => new FuncDataTemplate<object>((_, _) => BuildSummaryRow());

	private Control BuildSummaryRow()
	{
		var root = new Grid();

		var staticRow = CreateRowBorder(CreateRowContent(
			new GridLength(112, GridUnitType.Pixel),
			new GridLength(1, GridUnitType.Star),
			TextWrapping.Wrap));
		staticRow[!Visual.IsVisibleProperty] = new Binding("IsStaticRow");
		root.Children.Add(staticRow);

		var activator = new Button();
		activator.Classes.Add("table-row-activator");
		activator[!Button.CommandProperty] = new Binding("DataContext.OpenRowCommand") { ElementName = "Root" };
		// An empty binding passes the row item itself as the command parameter.
		activator[!Button.CommandParameterProperty] = new Binding();
		activator[!Visual.IsVisibleProperty] = new Binding("IsActivatable");
		// NoWrap here, with the value's ellipsis trimming, keeps an activatable row's value on one
		// line. The static row wraps instead.
		activator.Content = CreateRowBorder(CreateRowContent(
			new GridLength(112, GridUnitType.Pixel),
			new GridLength(1, GridUnitType.Star),
			TextWrapping.NoWrap));
		root.Children.Add(activator);

		var selector = new Button
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch
		};
		selector.Classes.Add("secondary");
		selector[!Button.CommandProperty] = new Binding("DataContext.SelectRowCommand") { ElementName = "Root" };
		selector[!Button.CommandParameterProperty] = new Binding();
		// The selector can be visible yet disabled when CanSelect is false.
		selector[!InputElement.IsEnabledProperty] = new Binding("CanSelect");
		selector[!Visual.IsVisibleProperty] = new Binding("IsSelectable");
		// Widths are swapped here: the label column takes the star space and the value gets 112
		// px, with no border.
		selector.Content = CreateRowContent(
			new GridLength(1, GridUnitType.Star),
			new GridLength(112, GridUnitType.Pixel),
			TextWrapping.Wrap);
		root.Children.Add(selector);

		return root;
	}

	private Border CreateRowBorder(Control child)
	{
		// If the resource is not found or is not a brush, the border gets no brush.
		return new Border
		{
			BorderBrush = this.FindResource("BorderBrush") as IBrush,
			BorderThickness = new Thickness(0, 0, 0, 1),
			Padding = new Thickness(0, 0, 0, 8),
			Margin = new Thickness(0, 0, 0, 8),
			Child = child
		};
	}

	private static Grid CreateRowContent(GridLength firstColumn, GridLength secondColumn, TextWrapping valueWrapping)
	{
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(firstColumn),
				new ColumnDefinition(secondColumn)
			},
			RowDefinitions = new RowDefinitions
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			},
			ColumnSpacing = 8
		};

		var label = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		label[!TextBlock.TextProperty] = new Binding("Label");
		grid.Children.Add(label);

		var value = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			TextAlignment = TextAlignment.Right,
			TextWrapping = valueWrapping,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		Grid.SetColumn(value, 1);
		value[!TextBlock.TextProperty] = new Binding("Value");
		value[!TextBlock.ForegroundProperty] = new Binding("ValueForeground");
		grid.Children.Add(value);

		var caption = new TextBlock
		{
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap
		};
		// The caption sits in the second row and spans both columns.
		Grid.SetRow(caption, 1);
		Grid.SetColumnSpan(caption, 2);
		caption[!TextBlock.TextProperty] = new Binding("Caption");
		caption.Classes.Add("muted");
		grid.Children.Add(caption);

		return grid;
	}
}
