/*
 * Turns a posted journal entry from the domain into an application record, and then into its
 * response contract. FromDomain unwraps the identifier value objects to raw Guids, leaving the two
 * optional links null when they are absent. It converts each line through
 * PostedLedgerEntryLineRecord.FromDomain, and ToResponse walks the lines again through their own
 * ToResponse, so line order survives both steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record PostedLedgerEntryRecord(
    Guid LedgerEntryId,
    Guid OrganisationId,
    Guid? SourceDraftId,
    Guid? ReversesLedgerEntryId,
    int JournalNumber,
    DateTime PostedAtUtc,
    string SourceType,
    string? Reference,
    bool IsBalanced,
    IReadOnlyList<PostedLedgerEntryLineRecord> Lines)
{
    public static PostedLedgerEntryRecord FromDomain(PostedLedgerEntry entry)
    {
        return new PostedLedgerEntryRecord(
            entry.Id.Value,
            entry.OrganisationId.Value,
            entry.SourceDraftId?.Value,
            entry.ReversesLedgerEntryId?.Value,
            entry.JournalNumber,
            entry.PostedAtUtc,
            entry.SourceType,
            entry.Reference,
            entry.IsBalanced,
            entry.Lines.Select(PostedLedgerEntryLineRecord.FromDomain).ToArray());
    }

    public PostedLedgerEntryResponse ToResponse()
    {
        return new PostedLedgerEntryResponse
        {
            LedgerEntryId = LedgerEntryId,
            OrganisationId = OrganisationId,
            SourceDraftId = SourceDraftId,
            ReversesLedgerEntryId = ReversesLedgerEntryId,
            JournalNumber = JournalNumber,
            PostedAtUtc = PostedAtUtc,
            SourceType = SourceType,
            Reference = Reference,
            IsBalanced = IsBalanced,
            Lines = Lines.Select(line => line.ToResponse()).ToArray()
        };
    }
}
