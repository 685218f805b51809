/*
 * Declares the option types and shared static resources for the main window: the engines and
 * report kinds it can run, records for report formats and action results, CSV and PDF picker
 * filters, and a fixed table giving each engine its display title and subtitle.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    private enum Engine
    {
        Xero,
        Reporting
    }

    private enum ReportKind
    {
        ProfitAndLoss,
        BalanceSheet,
        TrialBalance
    }

    private sealed record ReportFormat(string Label, string Extension, string PickerPattern);

    private sealed record ActionResult(int ExitCode, string Engine, string Title, string Output, string Details);

    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// The CSV filter also accepts .txt files.
    /// </summary>
    private static readonly FilePickerFileType CsvFileType = new("CSV file")
    {
        Patterns = ["*.csv", "*.txt"]
    };
    private static readonly FilePickerFileType PdfFileType = new("PDF document")
    {
        Patterns = ["*.pdf"]
    };
    /// <summary>
    /// Built once per process, with an entry for each of the two Engine values, so indexing by
    /// either one always finds an option.
    /// </summary>
    private static readonly IReadOnlyDictionary<Engine, EngineOption> EngineOptions =
        new Dictionary<Engine, EngineOption>
        {
            [Engine.Xero] = new()
            {
                Title = "Xero integration",
                Subtitle = "Push Xero-bound entries"
            },
            [Engine.Reporting] = new()
            {
                Title = "Reporting",
                Subtitle = "Run Profit & Loss, Balance Sheet, or Trial Balance."
            }
        };

    private bool _loadingApiSettings;
    private bool _showDates;
}
