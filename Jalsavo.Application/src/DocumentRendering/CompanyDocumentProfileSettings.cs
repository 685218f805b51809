/*
 * Defines the company details shown on rendered documents, with a built-in Default profile of
 * sample values.
 */
using System.Text.Json.Serialization;

namespace Jalsavo.Application.DocumentRendering;

public sealed record CompanyDocumentProfileSettings(
    string LegalName,
    string TradingName,
    string TaxNumber,
    string RegistrationNumber,
    string AddressLine1,
    string AddressLine2,
    string CityRegionPostcode,
    string Country,
    string Phone,
    string Email,
    string Website,
    string PaymentInstructions,
    string LogoPath,
    string LogoDataUri)
{
    /// <summary>
    /// Shared fallback profile. It leaves the second address line, LogoPath and LogoDataUri empty,
    /// so a document rendered from it carries no logo data from these fields.
    /// </summary>
    public static CompanyDocumentProfileSettings Default { get; } = new(
        "Summit Solutions Pty Ltd",
        "Summit Solutions",
        "ABN 12 345 678 901",
        "ACN 123 456 789",
        "123 Business Road",
        "",
        "Melbourne VIC 3000",
        "Australia",
        "(03) 9000 1234",
        "hello@summitsolutions.example",
        "summitsolutions.example",
        "Please pay by bank transfer to: BSB 123-456   Account 1234 5678",
        "",
        "");
}
