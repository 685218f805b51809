using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Jalsavo.App.Views {
    public partial class DashboardWorkspaceView : UserControl {
        private partial class XamlClosure_7 {

            public static object Build_16(IServiceProvider p)
            {
                var grid = new UniformGrid();
                grid.BeginInit();
                grid.SetValue(UniformGrid.RowsProperty, 3, BindingPriority.Template);
                grid.EndInit();
                return grid;
            }

            public static object Build_17(IServiceProvider p)
            {
                var label = new TextBlock();
                label.BeginInit();
                label.Bind(TextBlock.TextProperty, new Binding());
                label.Classes.Add("muted");
                label.FontSize = 10D;
                label.TextAlignment = TextAlignment.Right;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.EndInit();
                return label;
            }

            public static object Build_18(IServiceProvider p)
            {
                var canvas = new Canvas();
                canvas.BeginInit();
                canvas.EndInit();
                return canvas;
            }

            public static object Build_19(IServiceProvider p)
            {
                var path = new Path();
                path.BeginInit();
                path.Bind(Path.DataProperty, new Binding("LinePathData"));
                path.Stroke = new ImmutableSolidColorBrush(4293257968U);
                path.StrokeThickness = 1D;
                path.StrokeDashArray = new AvaloniaList<double> { 2.0, 3.0 };
                path.EndInit();
                return path;
            }

            public static object Build_20(IServiceProvider p)
            {
                var canvas = new Canvas();
                canvas.BeginInit();
                canvas.EndInit();
                return canvas;
            }

            public static object Build_21(IServiceProvider p)
            {
                var path = new Path();
                path.BeginInit();
                path.Bind(Path.DataProperty, new Binding("AreaPathData"));
                path.Bind(Shape.StrokeProperty, new Binding("AccentBrush"));
                path.StrokeThickness = 2.2D;
                path.StrokeLineCap = PenLineCap.Round;
                path.StrokeJoin = PenLineJoin.Round;
                path.EndInit();
                return path;
            }

            public static object Build_22(IServiceProvider p)
            {
                var canvas = new Canvas();
                canvas.BeginInit();
                canvas.EndInit();
                return canvas;
            }

            public static object Build_23(IServiceProvider p)
            {
                var button = new Button();
                button.BeginInit();
                button.Width = 14D;
                button.Height = 14D;
                button.Padding = new Thickness(0D, 0D, 0D, 0D);
                button.Bind(TemplatedControl.BackgroundProperty, new Binding("IconBackgroundBrush"));
                button.BorderBrush = new ImmutableSolidColorBrush(4294967295U);
                button.BorderThickness = new Thickness(2D, 2D, 2D, 2D);
                button.CornerRadius = new CornerRadius(7D, 7D, 7D, 7D);
                button.Bind(ToolTip.TipProperty, new Binding("Title"));
                button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFullReportCommand") { ElementName = "Root" });
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.EndInit();
                return button;
            }

            public static object Build_24(IServiceProvider p)
            {
                var canvas = new Canvas();
                canvas.BeginInit();
                canvas.EndInit();
                return canvas;
            }

            public static object Build_25(IServiceProvider p)
            {
                var path = new Path();
                path.BeginInit();
                path.Bind(Path.DataProperty, new Binding("LinePathData"));
                path.Stroke = new ImmutableSolidColorBrush(4293257968U);
                path.StrokeThickness = 1D;
                path.StrokeDashArray = new AvaloniaList<double> { 2.0, 3.0 };
                path.EndInit();
                return path;
            }

            public static object Build_26(IServiceProvider p)
            {
                var grid = new UniformGrid();
                grid.BeginInit();
                grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
                grid.EndInit();
                return grid;
            }
        }
    }
}
