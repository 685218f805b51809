/*
 * Two immutable positional records hold a customer's contact and billing details and a statement's
 * metadata: as-at date, optional period bounds, payment terms, currency and generation time.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Application.DocumentRendering;

public sealed record CustomerStatementCustomer(
    string Name,
    string AccountNumber,
    IReadOnlyList<string> BillingAddressLines,
    string Attention,
    string Email,
    string Phone);

public sealed record CustomerStatementMetadata(
    DateOnly AsAtDate,
    DateOnly? PeriodStart,
    DateOnly? PeriodEnd,
    string PaymentTerms,
    string CurrencyCode,
    DateTimeOffset GeneratedAtUtc);
