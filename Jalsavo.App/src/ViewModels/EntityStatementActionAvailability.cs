namespace Jalsavo.App.ViewModels;

/// <summary>
/// Context actions available for one statement run result row.
/// </summary>
/// <param name="CanEmail">Whether draft email handoff is available.</param>
/// <param name="CanPdf">Whether PDF save is available.</param>
/// <param name="CanCsv">Whether CSV save is available.</param>
/// <param name="CanZip">Whether ZIP save is available.</param>
/// <param name="CanViewEntity">Whether entity detail navigation is available.</param>
/// <param name="CanViewDocuments">Whether document navigation is available.</param>
public sealed record EntityStatementActionAvailability(
    bool CanEmail,
    bool CanPdf,
    bool CanCsv,
    bool CanZip,
    bool CanViewEntity,
    bool CanViewDocuments);
