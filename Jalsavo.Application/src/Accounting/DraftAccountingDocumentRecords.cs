/*
 * Converts draft accounting documents and their lines from domain objects into flat immutable
 * records, and those records into response contracts. FromDomain unwraps the typed identifiers
 * into raw Guids and turns the document type into its string name. It also builds the lines into
 * an array, so the record holds a fixed snapshot rather than a deferred query. ToResponse copies
 * each field across and converts every line through the line record's own ToResponse, so both
 * conversions run document first, then lines.
 */
using Jalsavo.Contracts.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// TransactionDate and DueDate are trailing optional parameters that default to null, so positional
/// construction can leave them out while the other fields stay required.
/// </summary>
public sealed record DraftAccountingDocumentRecord(
    Guid DraftId,
    Guid OrganisationId,
    string DocumentType,
    Guid? ContactId,
    string Status,
    string Reference,
    string DocumentNumber,
    string CurrencyCode,
    decimal NetTotal,
    decimal TaxTotal,
    decimal GrossTotal,
    int Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    IReadOnlyList<DraftAccountingDocumentLineRecord> Lines,
    DateOnly? TransactionDate = null,
    DateOnly? DueDate = null)
{
    /// <summary>
    /// A document without a contact yields a null ContactId instead of failing. ToArray runs the
    /// line conversion straight away, so later changes to the domain line collection do not show
    /// through this record.
    /// </summary>
    public static DraftAccountingDocumentRecord FromDomain(DraftAccountingDocument document)
        => new(
            document.Id.Value,
            document.OrganisationId.Value,
            document.DocumentType.ToString(),
            document.ContactId?.Value,
            document.Status,
            document.Reference,
            document.DocumentNumber,
            document.CurrencyCode,
            document.NetTotal,
            document.TaxTotal,
            document.GrossTotal,
            document.Revision,
            document.CreatedAtUtc,
            document.UpdatedAtUtc,
            document.Lines.Select(DraftAccountingDocumentLineRecord.FromDomain).ToArray(),
            document.TransactionDate,
            document.DueDate);

    /// <summary>
    /// Each line is converted into a new response array. A draft with no lines gives an empty Lines
    /// array, not null.
    /// </summary>
    public DraftAccountingDocumentResponse ToResponse()
        => new()
        {
            DraftId = DraftId,
            OrganisationId = OrganisationId,
            DocumentType = DocumentType,
            ContactId = ContactId,
            Status = Status,
            Reference = Reference,
            DocumentNumber = DocumentNumber,
            CurrencyCode = CurrencyCode,
            TransactionDate = TransactionDate,
            DueDate = DueDate,
            NetTotal = NetTotal,
            TaxTotal = TaxTotal,
            GrossTotal = GrossTotal,
            Revision = Revision,
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = UpdatedAtUtc,
            Lines = Lines.Select(static line => line.ToResponse()).ToArray(),
        };
}

public sealed record DraftAccountingDocumentLineRecord(
    string Description,
    string AccountCode,
    decimal Quantity,
    decimal UnitAmount,
    decimal TaxAmount,
    decimal NetAmount,
    decimal GrossAmount)
{
    /// <summary>
    /// The seven values are copied exactly as read from the domain line, and no amount is
    /// recomputed here.
    /// </summary>
    public static DraftAccountingDocumentLineRecord FromDomain(DraftAccountingDocumentLine line)
        => new(
            line.Description,
            line.AccountCode,
            line.Quantity,
            line.UnitAmount,
            line.TaxAmount,
            line.NetAmount,
            line.GrossAmount);

    public DraftAccountingDocumentLineResponse ToResponse()
        => new()
        {
            Description = Description,
            AccountCode = AccountCode,
            Quantity = Quantity,
            UnitAmount = UnitAmount,
            TaxAmount = TaxAmount,
            NetAmount = NetAmount,
            GrossAmount = GrossAmount,
        };
}
