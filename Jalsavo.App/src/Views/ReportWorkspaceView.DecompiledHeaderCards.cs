/*
 * Builds three pieces of Avalonia UI in code: a bordered header row with seven grid columns of
 * bound header texts, a WrapPanel for laying out items, and a fixed-width summary card showing
 * three bound texts. Each builder returns a new control and sets no DataContext, so every Binding
 * resolves its path against whatever data context the control inherits where it is placed. Only
 * the header row uses the service provider, to resolve a static resource.
 */
#pragma warning disable 8618,CS0612,CS0618
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Jalsavo.App.Views
{
    public partial class ReportWorkspaceView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_24
        {
            // Header row of the report lines table.
            public static object Build_4(IServiceProvider e)
            {
                // The context from CreateContext carries the root and target property that the
                // static resource lookup below reads.
                var context = CreateContext(e);
                var outer = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(12, 10, 12, 10)
                };
                // Root and target property are set on the context before ProvideValue so the
                // "BorderBrush" lookup resolves for this border's brush property. The property is
                // then reset to null once the brush is assigned.
                context.IntermediateRoot = outer;
                context.ProvideTargetProperty = Border.BorderBrushProperty;
                outer.SetValue(Border.BorderBrushProperty, new StaticResourceExtension("BorderBrush").ProvideValue(context));
                context.ProvideTargetProperty = null;

                // Column 0 is the only star column, so it takes all the width left after the six
                // fixed columns, whatever its factor. For example, the fixed widths sum to 750 and
                // six 10-pixel gaps add 60, so a 1024-wide border minus 24 of padding leaves 1000
                // - 810 = 190 for the title.
                var gridOuter = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("2*,100,140,140,140,110,120"),
                    ColumnSpacing = 10
                };
                outer.Child = gridOuter;

                // The title has no Grid.SetColumn call, so it stays in column 0.
                var title = new TextBlock { FontWeight = FontWeight.SemiBold };
                title.Bind(TextBlock.TextProperty, new Binding("TitleText"));
                gridOuter.Children.Add(title);

                // Columns 1 to 6 each get one right-aligned header bound to its own property.
                var debit = new TextBlock { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(debit, 1);
                debit.Bind(TextBlock.TextProperty, new Binding("DebitHeaderText"));
                gridOuter.Children.Add(debit);

                var credit = new TextBlock { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(credit, 2);
                credit.Bind(TextBlock.TextProperty, new Binding("CreditHeaderText"));
                gridOuter.Children.Add(credit);

                // Balance is the only numeric header that is semi-bold, like the title.
                var balance = new TextBlock { TextAlignment = TextAlignment.Right, FontWeight = FontWeight.SemiBold };
                Grid.SetColumn(balance, 3);
                balance.Bind(TextBlock.TextProperty, new Binding("BalanceHeaderText"));
                gridOuter.Children.Add(balance);

                var priorBalance = new TextBlock { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(priorBalance, 4);
                priorBalance.Bind(TextBlock.TextProperty, new Binding("PriorBalanceHeaderText"));
                gridOuter.Children.Add(priorBalance);

                var movement = new TextBlock { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(movement, 5);
                movement.Bind(TextBlock.TextProperty, new Binding("MovementHeaderText"));
                gridOuter.Children.Add(movement);

                var movementPercentage = new TextBlock { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(movementPercentage, 6);
                movementPercentage.Bind(TextBlock.TextProperty, new Binding("MovementPercentageHeaderText"));
                gridOuter.Children.Add(movementPercentage);

                return outer;
            }

            // Items panel.
            public static object Build_5(IServiceProvider e)
            {
                // WrapPanel lays children out horizontally by default and moves to a new row when
                // the width runs out.
                return new WrapPanel();
            }

            // Summary card.
            public static object Build_6(IServiceProvider e)
            {
                // Width 190 plus the 10-pixel right margin means each card takes 200 pixels of a
                // wrapping row, so a 620-wide row fits three cards.
                var outer = new Border
                {
                    Padding = new Thickness(14, 14, 14, 14),
                    Width = 190,
                    MinHeight = 86,
                    Margin = new Thickness(0, 0, 10, 10)
                };
                outer.Classes.Add("data-card");

                var stack = new StackPanel { Spacing = 5 };
                outer.Child = stack;

                var kicker = new TextBlock();
                kicker.Bind(TextBlock.TextProperty, new Binding("ReportTypeLabel"));
                kicker.Classes.Add("section-kicker");
                stack.Children.Add(kicker);

                var value = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
                value.Bind(TextBlock.TextProperty, new Binding("PrimaryValueText"));
                stack.Children.Add(value);

                // The hint wraps within the 162 pixels left after 14-pixel padding on each side,
                // and MinHeight is only a floor, so the card can grow taller for long hints.
                var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
                hint.Bind(TextBlock.TextProperty, new Binding("PrimaryHintText"));
                hint.Classes.Add("muted");
                stack.Children.Add(hint);

                return outer;
            }
        }
    }
}
