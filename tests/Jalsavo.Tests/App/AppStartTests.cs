/*
 * Registers HeadlessApp as the Avalonia test application, so every [AvaloniaFact] in the assembly
 * runs the real App on the headless platform. The test then checks that a new main window shows,
 * is titled Jalsavo, and that the application resources can resolve PrimaryTextBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Jalsavo.App.Views;

[assembly: AvaloniaTestApplication(typeof(Jalsavo.Tests.App.HeadlessApp))]

namespace Jalsavo.Tests.App;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Jalsavo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class AppStartTests
{
    [AvaloniaFact]
    public void TheMainWindowOpensTitledJalsavo()
    {
        var window = new MainWindow();
        window.Show();

        Assert.True(window.IsVisible);
        Assert.Equal("Jalsavo", window.Title);
        Assert.NotNull(Avalonia.Application.Current!.FindResource("PrimaryTextBrush"));
    }
}
