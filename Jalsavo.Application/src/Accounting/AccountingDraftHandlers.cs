/*
 * Declares the input records for recording a payment split across drafts, and a tax calculation
 * result record that converts itself into a response object. The records hold data only and do no
 * checks.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Audit;
using Jalsavo.Domain.Identity;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;

namespace Jalsavo.Application.Accounting;

public sealed record RecordPaymentCommand(Guid OrganisationId, Guid ActorUserId, DateTime? PaymentDateUtc, string BankAccountCode, string Reference, string IdempotencyKey, IReadOnlyList<RecordPaymentAllocationCommand> Allocations);
/// <summary>
/// One share of a payment, naming a draft, the revision the caller expects it to have, and an
/// amount.
/// </summary>
public sealed record RecordPaymentAllocationCommand(Guid SourceDraftId, int ExpectedRevision, decimal Amount);
public sealed record TaxCalculationRecord(
    Guid DraftId,
    string Region,
    string LineAmountMode,
    string RoundingPolicy,
    decimal NetTotal,
    decimal TaxTotal,
    decimal GrossTotal,
    bool IsValid,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<TaxCalculationLineRecord> Lines)
{
    /// <summary>
    /// Scalar fields and the Warnings list are assigned as they are. Each line is converted through
    /// its own ToResponse into a new array, built when this method is called.
    /// </summary>
    public TaxCalculationResponse ToResponse() => new()
    {
        DraftId = DraftId,
        Region = Region,
        LineAmountMode = LineAmountMode,
        RoundingPolicy = RoundingPolicy,
        NetTotal = NetTotal,
        TaxTotal = TaxTotal,
        GrossTotal = GrossTotal,
        IsValid = IsValid,
        Warnings = Warnings,
        Lines = Lines.Select(line => line.ToResponse()).ToArray()
    };
}
