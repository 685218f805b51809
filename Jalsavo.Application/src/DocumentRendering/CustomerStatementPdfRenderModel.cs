/*
 * Immutable positional records hold the data a customer statement PDF is drawn from. They group
 * company, customer, summary, ageing and transaction detail into one model.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record CustomerStatementPdfRenderModel(
    CustomerStatementCompany Company,
    CustomerStatementCustomer Customer,
    CustomerStatementMetadata StatementMetadata,
    CustomerStatementSummary Summary,
    IReadOnlyList<CustomerStatementAgeingBucket> AgeingBuckets,
    IReadOnlyList<CustomerStatementTransaction> Transactions,
    CustomerStatementPaymentInstructions PaymentInstructions,
    IReadOnlyList<string> Notes,
    CustomerStatementBranding Branding,
    CustomerStatementFooter Footer);

/// <summary>
/// Only the legal name and address lines are required here. Tax number, phone, email and website
/// are nullable.
/// </summary>
public sealed record CustomerStatementCompany(
    string LegalName,
    IReadOnlyList<string> AddressLines,
    string? TaxNumber,
    string? Phone,
    string? Email,
    string? Website);
