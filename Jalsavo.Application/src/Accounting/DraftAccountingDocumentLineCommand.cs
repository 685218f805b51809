/*
 * Carries one draft document line's description, account code, quantity, unit amount and tax
 * amount.
 */
using Jalsavo.Application.Common;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

public sealed record DraftAccountingDocumentLineCommand(
    string Description,
    string AccountCode,
    decimal Quantity,
    decimal UnitAmount,
    decimal TaxAmount);
