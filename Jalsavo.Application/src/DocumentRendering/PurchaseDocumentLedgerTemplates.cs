/*
 * Builds ledger-style purchase request and purchase order documents by turning a render model and
 * a layout template into a LedgerDocumentSpec, which LedgerDocumentRenderingPrimitives then
 * renders as HTML or as PDF page content. Each template's RenderHtml and RenderPdfPages call the
 * private BuildSpec afresh, so nothing is cached or shared between calls and both formats come
 * from identical specs. BuildSpec forces line-level flags on a copy of the template settings,
 * formats each model line into a detail row and a posting row, and assembles header fields, party
 * cards, totals and trailing cards. MinimalDocumentSpec describes a smaller, single-table document
 * shape.
 */
namespace Jalsavo.Application.DocumentRendering;

/// <summary>
/// Stateless renderer for purchase requests in the ledger style; its static Registration supplies
/// the TemplateId that identifies it by document type and style.
/// </summary>
internal sealed class PurchaseRequestLedgerDocumentTemplate : IPurchaseRequestDocumentCompositionRenderer
{
    /// <summary>
    /// Pairs PurchaseRequest with the Ledger style at version 1 and marks it implemented;
    /// TemplateId below reads from this object, so the two cannot diverge.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        TemplateId: new DocumentTemplateId(DocumentType.PurchaseRequest, DocumentStyle.Ledger),
        DisplayName: "Purchase Request / Ledger",
        Version: 1, IsImplemented: true);
    public DocumentTemplateId TemplateId => Registration.TemplateId;
    /// <summary>
    /// Both output methods build the spec from the same model and template, so HTML and PDF differ
    /// only in the primitive that draws them.
    /// </summary>
    public string RenderHtml(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) => LedgerDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template) => LedgerDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static LedgerDocumentSpec BuildSpec(PurchaseRequestRenderModel model, PurchaseRequestLayoutTemplate template)
    {
        // The adjusted copy is used both to decide address visibility on the party cards and as
        // the settings inside the spec, so the forced line-item flags reach the renderer.
        var settings = LedgerSettings(template.Settings);
        // One row per model line, in model order, each holding ten cells that match the header
        // columns after "#". The cost centre cell is always model.Department, and null account or
        // project codes become empty strings so every cell is a string. For example, a line with
        // no AccountCode and ProjectCode "P1" gives cells "", Department, "P1", then tax name,
        // formatted percent and formatted ex-tax amount.
        var detailRows = model.Lines.Select(line => (IReadOnlyList<string>)new[]
        {
            line.Description, LedgerDocumentRenderingPrimitives.Number(line.Quantity), line.UnitLabel,
            LedgerDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode), line.AccountCode ?? string.Empty, model.Department,
            line.ProjectCode ?? string.Empty, line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent),
            LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode)
        }).ToArray();
        // Posting rows restate each line's allocation in seven cells: description as the source
        // line, account, department as cost centre, project, tax name as tax code, tax percent,
        // then the ex-tax line amount.
        var postingRows = model.Lines.Select(line => (IReadOnlyList<string>)new[]
        {
            line.Description, line.AccountCode ?? string.Empty, model.Department, line.ProjectCode ?? string.Empty, line.TaxRateName,
            LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent), LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode)
        }).ToArray();

        // Arguments are positional in this order: template id text and version, title, document
        // number, currency, company, settings, header fields, status, party cards, detail table,
        // posting table, totals card, trailing cards, disclaimer and footer; only Watermark is
        // named. Swapping neighbouring string arguments such as title, number and currency still
        // compiles but puts text in the wrong place. The status appears both as its own argument
        // and again inside the Approval card.
        return new LedgerDocumentSpec(
            template.DocumentTemplateId.ToString(), template.Version, "PURCHASE REQUEST", model.RequestNumber, model.CurrencyCode, model.Company, settings,
            [
                LedgerDocumentRenderingPrimitives.Field("Request Date", LedgerDocumentRenderingPrimitives.Date(model.RequestDate)),
                LedgerDocumentRenderingPrimitives.Field("Required By", LedgerDocumentRenderingPrimitives.Date(model.RequiredBy)),
                LedgerDocumentRenderingPrimitives.Field("Department", model.Department),
                LedgerDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy),
                LedgerDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ], model.Status,
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Delivery Destination", PartyBody(model.DeliveryTo, settings.ShowCustomerAddress), Emphasis: model.DeliveryTo.Name),
                new ModernDocumentCard("Request Summary", model.SummaryDescription, [
                    LedgerDocumentRenderingPrimitives.Field("Department", model.Department),
                    LedgerDocumentRenderingPrimitives.Field("Requested By", model.RequestedBy)
                ], model.SummaryTitle)
            ], new ModernDocumentTable(["#", "Description", "Qty", "Unit", "Unit Price", "Account", "Cost Centre", "Project", "Tax Code", "Tax Rate", "Estimate"], detailRows),
            new ModernDocumentTable(["#", "Source Line", "Account Code", "Cost Centre", "Project Code", "Tax Code", "Tax Rate", "Amount"], postingRows),
            new ModernDocumentCard("Estimated Totals", null, [
                LedgerDocumentRenderingPrimitives.Field("Estimated Subtotal", LedgerDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                LedgerDocumentRenderingPrimitives.Field("Tax Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                LedgerDocumentRenderingPrimitives.Field("Estimated Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.EstimatedTotalIncTax, model.CurrencyCode))
            ]), [new ModernDocumentCard("Approval", model.ApprovalInstructions, [
                LedgerDocumentRenderingPrimitives.Field("Approved By", model.ApprovedByLine),
                LedgerDocumentRenderingPrimitives.Field("Position", model.PositionLine),
                LedgerDocumentRenderingPrimitives.Field("Date", model.DateLine),
                LedgerDocumentRenderingPrimitives.Field("Approval Status", model.Status)
            ]), new ModernDocumentCard("Estimated Posting Accounts", model.Notes), new ModernDocumentCard("Terms & Conditions", model.TermsAndConditions)],
            "This is a purchase request and not a purchase order.", settings.FooterText,
            Watermark: model.Watermark);
    }

    /// <summary>
    /// Address lines are joined with newlines only when showAddress is true; a blank or whitespace
    /// AttentionTo becomes null rather than a bare label, while Phone and Email pass through as
    /// given. For example, AttentionTo "Accounts" becomes "Attention: Accounts".
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress) => LedgerDocumentRenderingPrimitives.Lines(
        showAddress ? string.Join("\n", party.AddressLines) : null, party.Phone, party.Email,
        string.IsNullOrWhiteSpace(party.AttentionTo) ? null : "Attention: " + party.AttentionTo);

    /// <summary>
    /// Returns a copy through a with-expression: the three line-item flags are forced on regardless
    /// of the template, and every other setting, including ShowCustomerAddress and FooterText, is
    /// carried over unchanged.
    /// </summary>
    private static InvoiceTemplateSettings LedgerSettings(InvoiceTemplateSettings settings) => settings with
    {
        ShowLineItemAccount = true, ShowLineItemTax = true, ShowLineItemDiscount = true
    };
}
/// <summary>
/// Purchase order counterpart of the request template, with order-specific header fields, a ledger
/// classification column in the posting table, and approval evidence built from separate approver
/// fields.
/// </summary>
internal sealed class PurchaseOrderLedgerDocumentTemplate : IPurchaseOrderDocumentCompositionRenderer
{
    /// <summary>
    /// Keyed by PurchaseOrder and the Ledger style at version 1, so it resolves separately from the
    /// request template.
    /// </summary>
    public static DocumentTemplateRegistration Registration { get; } = new(
        TemplateId: new DocumentTemplateId(DocumentType.PurchaseOrder, DocumentStyle.Ledger),
        DisplayName: "Purchase Order / Ledger",
        Version: 1, IsImplemented: true);
    public DocumentTemplateId TemplateId => Registration.TemplateId;
    public string RenderHtml(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template) => LedgerDocumentRenderingPrimitives.RenderHtml(BuildSpec(model, template));
    public IReadOnlyList<InvoiceDocumentRenderer.PdfPageContent> RenderPdfPages(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template) => LedgerDocumentRenderingPrimitives.RenderPdfPages(BuildSpec(model, template));

    private static LedgerDocumentSpec BuildSpec(PurchaseOrderRenderModel model, PurchaseOrderLayoutTemplate template)
    {
        var settings = LedgerSettings(template.Settings);
        // Same ten-cell layout as the request detail rows; only the last header reads "Amount"
        // instead of "Estimate".
        var detailRows = model.Lines.Select(line => (IReadOnlyList<string>)new[]
        {
            line.Description, LedgerDocumentRenderingPrimitives.Number(line.Quantity), line.UnitLabel,
            LedgerDocumentRenderingPrimitives.Money(line.UnitPriceExTax, model.CurrencyCode), line.AccountCode ?? string.Empty, model.Department,
            line.ProjectCode ?? string.Empty, line.TaxRateName, LedgerDocumentRenderingPrimitives.Percent(line.TaxPercent),
            LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode)
        }).ToArray();
        // Seven cells per line; the third is the fixed text "Anticipated expense allocation" under
        // Ledger Classification, which shifts department, project and tax name one place right
        // compared with the request posting rows, and this table carries no tax percent.
        var postingRows = model.Lines.Select(line => (IReadOnlyList<string>)new[]
        {
            line.Description, line.AccountCode ?? string.Empty, "Anticipated expense allocation", model.Department, line.ProjectCode ?? string.Empty,
            line.TaxRateName, LedgerDocumentRenderingPrimitives.Money(line.LineAmountExTax, model.CurrencyCode)
        }).ToArray();

        // Same positional order as the request spec. A null ApprovalDate yields a null Date field
        // in the approval evidence card instead of a formatted date, and the disclaimer states
        // that the document is not a tax invoice.
        return new LedgerDocumentSpec(
            template.DocumentTemplateId.ToString(), template.Version, "PURCHASE ORDER", model.PurchaseOrderNumber, model.CurrencyCode, model.Company, settings,
            [
                LedgerDocumentRenderingPrimitives.Field("Order Date", LedgerDocumentRenderingPrimitives.Date(model.OrderDate)),
                LedgerDocumentRenderingPrimitives.Field("Required By", LedgerDocumentRenderingPrimitives.Date(model.RequiredBy)),
                LedgerDocumentRenderingPrimitives.Field("Department", model.Department), LedgerDocumentRenderingPrimitives.Field("Buyer", model.Buyer),
                LedgerDocumentRenderingPrimitives.Field("Payment Terms", model.PaymentTerms),
                LedgerDocumentRenderingPrimitives.Field("Reference", model.Reference)
            ], model.Status,
            [
                new ModernDocumentCard("Supplier", PartyBody(model.Supplier, settings.ShowCustomerAddress), Emphasis: model.Supplier.Name),
                new ModernDocumentCard("Delivery Destination", PartyBody(model.DeliverTo, settings.ShowCustomerAddress), Emphasis: model.DeliverTo.Name),
                new ModernDocumentCard("Order Summary", model.OrderSummary, [
                    LedgerDocumentRenderingPrimitives.Field("Department", model.Department), LedgerDocumentRenderingPrimitives.Field("Buyer", model.Buyer),
                    LedgerDocumentRenderingPrimitives.Field("Payment Terms", model.PaymentTerms)
                ], model.SummaryTitle)
            ], new ModernDocumentTable(["#", "Description", "Qty", "Unit", "Unit Price", "Account", "Cost Centre", "Project", "Tax Code", "Tax Rate", "Amount"], detailRows),
            new ModernDocumentTable(["#", "Source Line", "Account Code", "Ledger Classification", "Cost Centre", "Project Code", "Tax Code", "Amount"], postingRows),
            new ModernDocumentCard("Order Totals", null, [
                LedgerDocumentRenderingPrimitives.Field("Subtotal", LedgerDocumentRenderingPrimitives.Money(model.Totals.SubtotalExTax, model.CurrencyCode)),
                LedgerDocumentRenderingPrimitives.Field("Tax Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.TaxTotal, model.CurrencyCode)),
                LedgerDocumentRenderingPrimitives.Field("Order Total", LedgerDocumentRenderingPrimitives.Money(model.Totals.OrderTotalIncTax, model.CurrencyCode))
            ]), [new ModernDocumentCard("Order Terms", model.OrderTerms), new ModernDocumentCard("Supplier Instructions", model.SupplierInstructions), new ModernDocumentCard("Approval Evidence", null, [
                LedgerDocumentRenderingPrimitives.Field("Approved By", model.ApprovedBy),
                LedgerDocumentRenderingPrimitives.Field("Position", model.ApproverPosition),
                LedgerDocumentRenderingPrimitives.Field("Date", model.ApprovalDate is { } approvalDate ? LedgerDocumentRenderingPrimitives.Date(approvalDate) : null)
            ])], "This is a purchase order and not a tax invoice.", settings.FooterText,
            Watermark: model.Watermark);
    }

    /// <summary>
    /// Identical to the request version and takes the same PurchaseRequestParty type, so Supplier
    /// and DeliverTo on the order model share the request party shape.
    /// </summary>
    private static string PartyBody(PurchaseRequestParty party, bool showAddress) => LedgerDocumentRenderingPrimitives.Lines(
        showAddress ? string.Join("\n", party.AddressLines) : null, party.Phone, party.Email,
        string.IsNullOrWhiteSpace(party.AttentionTo) ? null : "Attention: " + party.AttentionTo);

    /// <summary>
    /// Forces the same flags as the request template; the two copies must stay in step for both
    /// ledger documents to show line items alike.
    /// </summary>
    private static InvoiceTemplateSettings LedgerSettings(InvoiceTemplateSettings settings) => settings with
    {
        ShowLineItemAccount = true, ShowLineItemTax = true, ShowLineItemDiscount = true
    };
}

/// <summary>
/// Positional record for a single-table document: one item table, totals as a flat field list
/// rather than a card, a single Action card in place of trailing cards, and no posting table. Only
/// Watermark is optional, defaulting to an empty string.
/// </summary>
internal sealed record MinimalDocumentSpec(string TemplateId, int TemplateVersion, string Title, string DocumentNumber, string CurrencyCode, RenderParty Company, InvoiceTemplateSettings Settings, IReadOnlyList<ModernDocumentField> Metadata, IReadOnlyList<ModernDocumentCard> Parties, ModernDocumentTable Table, IReadOnlyList<ModernDocumentField> Totals, ModernDocumentCard Action, string Disclaimer, string FooterText, string Watermark = "");
