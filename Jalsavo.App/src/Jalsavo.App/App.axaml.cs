/*
 * Starts the desktop program. Initialize loads the application's XAML; once the framework is ready
 * under a classic desktop lifetime, a main window bound to a new MainWindowViewModel becomes the
 * main window.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;

namespace Jalsavo.App;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow { DataContext = new MainWindowViewModel() };
            desktop.MainWindow = window;
            MacDesktopIntegration.Attach(this, desktop, window);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
