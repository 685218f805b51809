/*
 * Chooses a renderer for a quote layout template and defines the records that carry quote lines,
 * totals and bank details into rendering. The Classic template passes both HTML and PDF output to
 * static builders on QuoteDocumentRenderer. The registry indexes its renderers by TemplateId and
 * falls back to Quote/Classic when no entry matches.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed class QuoteClassicDocumentTemplate : IQuoteDocumentCompositionRenderer
{
    public static DocumentTemplateRegistration Registration { get; } = new(
        new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Classic),
        "Quote / Classic",
        1,
        true);

    /// <summary>
    /// Read from Registration, so the registry key and the registered id stay the same.
    /// </summary>
    public DocumentTemplateId TemplateId => Registration.TemplateId;

    public string RenderHtml(QuoteRenderModel model, QuoteLayoutTemplate template)
        => QuoteDocumentRenderer.BuildClassicHtml(model, template);

    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(QuoteRenderModel model, QuoteLayoutTemplate template)
        => QuoteDocumentRenderer.BuildClassicPdfPages(model, template);
}

internal static class QuoteDocumentCompositionRegistry
{
    /// <summary>
    /// ToDictionary throws during type initialization if two renderers report the same TemplateId,
    /// so every template needs a distinct id.
    /// </summary>
    private static readonly IReadOnlyDictionary<DocumentTemplateId, IQuoteDocumentCompositionRenderer> Renderers =
        new IQuoteDocumentCompositionRenderer[]
        {
            new QuoteClassicDocumentTemplate(),
            new QuoteModernDocumentTemplate(),
            new QuoteCompactDocumentTemplate(),
            new QuoteFormalDocumentTemplate(),
            new QuoteFriendlyDocumentTemplate(),
            new QuoteLedgerDocumentTemplate(),
            new QuoteMinimalDocumentTemplate()
        }.ToDictionary(renderer => renderer.TemplateId);

    /// <summary>
    /// An unregistered id renders as Classic instead of failing, so Classic must stay in the list.
    /// </summary>
    public static IQuoteDocumentCompositionRenderer Resolve(QuoteLayoutTemplate template)
        => Renderers.TryGetValue(template.DocumentTemplateId, out var renderer)
            ? renderer
            : Renderers[new DocumentTemplateId(DocumentType.Quote, DocumentStyle.Classic)];
}

public sealed record QuoteRenderLine(
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    string? TaxRateName,
    decimal? TaxPercent,
    decimal LineAmountExTax,
    decimal? Discount = null,
    string? AccountCode = null);

public sealed record QuoteRenderTotals(
    decimal SubtotalExTax,
    decimal? DiscountTotal,
    decimal TaxTotal,
    decimal TotalIncTax);

public sealed record QuoteBankDetails(string Bank, string Bsb, string Account, string AccountName);
