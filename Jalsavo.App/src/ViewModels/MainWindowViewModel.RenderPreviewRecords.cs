/*
 * Declares two private immutable records nested in the main window view model, one carrying a
 * single source line's numeric amounts and codes, the other bundling document header text with
 * preview line view models.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Jalsavo.Application;
using Jalsavo.Application.Reporting;
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.OidcClient;

namespace Jalsavo.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Amounts stay decimal here, so any rounding or formatting happens later.
    /// </summary>
    private sealed record RenderSourceLine(
        string Description,
        decimal Quantity,
        decimal UnitAmount,
        string TaxType,
        decimal LineAmount,
        string Account);

    /// <summary>
    /// Dates and totals are strings, so they are formatted before construction.
    /// </summary>
    private sealed record BusinessDocumentRenderPreviewData(
        string DocumentNumber,
        string PartyName,
        string IssueDate,
        string DueDate,
        string Watermark,
        string Total,
        string Balance,
        IReadOnlyList<InvoiceRenderPreviewLineViewModel> Lines);
}
