/*
 * Entry point that builds the Avalonia application with platform detection and trace logging and
 * runs it under the classic desktop lifetime. An exception thrown while starting or running is
 * appended to crash.log through WriteCrashLog, then rethrown.
 */
using Avalonia;

namespace Jalsavo.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            WriteCrashLog("Application start", ex);
            // Rethrowing after the log is written leaves the process failing exactly as it would
            // without the log.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// Appends the failure to crash.log in the user's Jalsavo folder; a failure to write is ignored.
    /// </summary>
    public static void WriteCrashLog(string context, Exception exception)
    {
        // Only IOException and UnauthorizedAccessException are swallowed, so a failed write does
        // not replace the exception that Main rethrows.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalsavo");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "crash.log"),
                $"[{DateTime.UtcNow:O}] {context}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
