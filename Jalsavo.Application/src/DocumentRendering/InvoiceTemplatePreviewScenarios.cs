/*
 * Builds a fixed set of sample invoice render models for previewing invoice templates. One private
 * factory turns a few arguments into line items, totals, an optional payment and a render state.
 * The static BuiltIn list calls that factory once per scenario. Every scenario shares the same
 * parties, dates, currency, notes and bank details, so they differ only in lines, paid amount,
 * status and watermark.
 */
namespace Jalsavo.Application.DocumentRendering;

public static class InvoiceTemplatePreviewScenarios
{
    /// <summary>
    /// Each argument controls one varying part: lineCount sets how many lines there are,
    /// includeDiscount appends one negative line, and longDescriptions adds the same long suffix to
    /// every description to test wrapping.
    /// </summary>
    private static InvoiceTemplatePreviewScenario Scenario(string scenarioId, string name, string detail, decimal paid, string status, string watermark,
        int lineCount = 3, bool includeDiscount = false, bool longDescriptions = false)
    {
        // Lines after the third all use 2 × 95, so six lines add 570 net.
        var lines = Enumerable.Range(1, lineCount).Select(index =>
        {
            var description = index switch
            {
                1 => "Consulting Services",
                2 => "Project Management",
                3 => "Travel & Accommodation",
                _ => $"Implementation Support {index}"
            };
            if (longDescriptions) description += " with discovery, design, delivery, review, documentation, and careful handover across the operating team";
            var unit = index switch { 1 => 150m, 2 => 120m, 3 => 45m, _ => 95m };
            var quantity = index switch { 1 => 10m, 2 => 5m, 3 => 1m, _ => 2m };
            var net = quantity * unit;
            // GST is 10% of net, rounded per line. For example, 45 gives 4.50, so three lines
            // total 214.50.
            var tax = decimal.Round(net * .1m, 2);
            return new InvoiceRenderLine(description, "200 - Sales", quantity, unit, "GST", tax, net + tax, "Main");
        }).ToList();
        // The discount line is 120 off net with 12 GST off, and it lowers every total.
        if (includeDiscount) lines.Add(new InvoiceRenderLine("Prompt payment discount", "200 - Sales", 1, -120, "GST", -12, -132, "Discount"));
        // Subtotal is quantity times unit amount, because the line amount already includes tax.
        // Default lines give 1500 + 600 + 45 = 2145.
        var subTotal = lines.Sum(line => line.Quantity * line.UnitAmount);
        var taxTotal = lines.Sum(line => line.TaxAmount);
        // With the default lines this is 2145 + 214.50 = 2359.50, which is why the paid scenario
        // pays that exact sum.
        var total = subTotal + taxTotal;
        // Overpayment clamps the balance to zero rather than going negative.
        var due = Math.Max(0, total - paid);
        // One payment is listed only when something was paid; otherwise the list is empty.
        var payments = paid > 0 ? [new InvoiceRenderPayment("PAY-2026-001", paid, "Local allocation", "Synthetic preview payment")] : Array.Empty<InvoiceRenderPayment>();
        // The number masks off the sign bit of an ordinal string hash, then maps it into 1000 to
        // 9999. .NET randomizes string hashes per process, so this number can change between runs.
        // The payment status is Paid when nothing is due, PartPaid after a partial payment, and
        // Unpaid otherwise, so the part-paid scenario shows 1359.50 outstanding.
        var model = new InvoiceRenderModel(
            $"INV-2026-{(scenarioId.GetHashCode(StringComparison.Ordinal) & int.MaxValue) % 9000 + 1000}",
            new DateOnly(2026, 5, 24),
            new DateOnly(2026, 6, 7),
            "AUD",
            "Tax exclusive",
            new RenderParty("Summit Solutions Pty Ltd", ["123 Business Road", "Melbourne VIC 3000", "Australia"], "hello@preview-seller.example", "ABN 12 345 678 901"),
            new RenderParty("ABC Furniture", ["45 Timber Street", "South Melbourne VIC 3205", "Australia", "Attention: John Smith"], null, null),
            lines,
            new InvoiceRenderTotals(subTotal, taxTotal, total, paid, due),
            payments,
            "Thank you for your business.",
            "BSB 123-456   Account 1234 5678",
            new InvoiceRenderState(status, "NoLocalOverride", "NotMapped", due == 0 ? "Paid" : paid > 0 ? "PartPaid" : "Unpaid", "NotSent", watermark));
        return new InvoiceTemplatePreviewScenario(scenarioId, name, detail, model);
    }

    /// <summary>
    /// Seven scenarios: the paid one pays exactly 2359.50, so its balance is zero, and only the
    /// draft one uses DRAFT for both its status and its watermark.
    /// </summary>
    public static IReadOnlyList<InvoiceTemplatePreviewScenario> BuiltIn { get; } =
    [
        Scenario("simple-unpaid", "Simple unpaid invoice", "Single-page unpaid invoice.", 0, "AUTHORISED", "TAX INVOICE"),
        Scenario("paid", "Paid invoice", "Paid invoice with paid stamp.", 2359.50m, "PAID", "PAID"),
        Scenario("part-paid", "Part-paid invoice", "Outstanding balance remains visible.", 1000, "AUTHORISED", "PART PAID"),
        Scenario("multi-line-gst", "Multi-line GST invoice", "Multiple GST lines with normal descriptions.", 0, "AUTHORISED", "TAX INVOICE", 6),
        Scenario("discounted", "Discounted invoice", "Discount line represented as document data.", 0, "AUTHORISED", "TAX INVOICE", 3, true),
        Scenario("long-description", "Long-description invoice", "Long text exercises wrapping.", 0, "AUTHORISED", "TAX INVOICE", 3, false, true),
        Scenario("draft-proforma", "Draft / pro-forma invoice", "Draft watermark and pro-forma status.", 0, "DRAFT", "DRAFT")
    ];
}
