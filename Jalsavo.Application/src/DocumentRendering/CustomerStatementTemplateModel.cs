/*
 * Three immutable records hold the payment, branding and footer text of a customer statement; each
 * one compares by value, field by field.
 */
namespace Jalsavo.Application.DocumentRendering
{
    public sealed record CustomerStatementPaymentInstructions(
        string AccountName,
        string BankDetails,
        string PaymentReference,
        string PaymentTerms,
        string DueNote);

    public sealed record CustomerStatementBranding(
        string LogoText,
        string AccentColour);

    public sealed record CustomerStatementFooter(
        string GeneratedBy,
        string BasisNote);
}
