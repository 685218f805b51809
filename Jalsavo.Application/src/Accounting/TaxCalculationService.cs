/*
 * Checks a draft accounting document's tax against Australian GST at 10% of each net amount,
 * giving per-line expected, actual and variance figures plus warnings. The async entry point
 * confirms organisation membership and loads the draft from the store before the pure Calculate
 * step runs. EnsurePostingTaxValid reuses Calculate and throws when any warning exists. Manual
 * journals skip the GST check and are always reported valid.
 */
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// One line of a tax check, where Variance is actual tax minus expected tax, each rounded to cents.
/// </summary>
public sealed record TaxCalculationLineRecord(
    int LineNumber,
    string Description,
    string AccountCode,
    string TaxType,
    decimal NetAmount,
    decimal ExpectedTaxAmount,
    decimal ActualTaxAmount,
    decimal Variance,
    decimal GrossAmount)
{
    public Contracts.Accounting.TaxCalculationLineResponse ToResponse()
    {
        return new Contracts.Accounting.TaxCalculationLineResponse
        {
            LineNumber = LineNumber,
            Description = Description,
            AccountCode = AccountCode,
            TaxType = TaxType,
            NetAmount = NetAmount,
            ExpectedTaxAmount = ExpectedTaxAmount,
            ActualTaxAmount = ActualTaxAmount,
            Variance = Variance,
            GrossAmount = GrossAmount
        };
    }
}

public sealed class TaxCalculationService
{
    private const string AuGstRegion = "AU-GST";
    private const string AuGstTaxType = "AU-GST-10";
    private const string AuGstBasis = "TaxExclusive";
    private const string JournalBasis = "NoTax";
    private const string NoTax = "NoTax";
    private const string TaxRoundingBasis = "Line tax rounded to 2 decimals, totals rounded away from zero";
    private const decimal AuGstRate = 0.10m;

    private readonly IJalsavoStore store;

    public TaxCalculationService(IJalsavoStore store)
    {
        this.store = store;
    }

    public async Task<TaxCalculationRecord> CalculateDraftTaxAsync(
        Guid organisationIdValue,
        Guid draftIdValue,
        Guid actorUserIdValue,
        CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var draftId = DraftAccountingDocumentId.From(draftIdValue);
        var actorUserId = UserId.From(actorUserIdValue);

        // Membership is checked before the draft is loaded, so a non-member is refused even for a
        // draft that doesn't exist.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);

        var draft = await store.GetDraftAccountingDocumentAsync(organisationId, draftId, cancellationToken)
                    ?? throw new EntityNotFoundException("Draft accounting document");

        return Calculate(draft);
    }

    public TaxCalculationRecord Calculate(DraftAccountingDocument draft)
    {
        // Journals get no expected tax and no warnings, so they pass validation whatever tax their
        // lines carry. Their Variance simply echoes the line's tax rounded to cents.
        if (draft.DocumentType == AccountingDocumentType.ManualJournal)
        {
            return new TaxCalculationRecord(
                draft.Id.Value,
                AuGstRegion,
                JournalBasis,
                TaxRoundingBasis,
                draft.NetTotal,
                draft.TaxTotal,
                draft.GrossTotal,
                true,
                [],
                draft.Lines.Select((line, index) => new TaxCalculationLineRecord(
                    index + 1,
                    line.Description,
                    line.AccountCode,
                    NoTax,
                    line.NetAmount,
                    0,
                    line.TaxAmount,
                    RoundTax(line.TaxAmount),
                    line.GrossAmount)).ToArray());
        }

        var lines = draft.Lines.Select((line, index) =>
        {
            // A line's tax type depends on whether it carries any tax. Zero tax means NoTax, so
            // expected and actual are both zero and the line never warns.
            var taxType = line.TaxAmount == 0 ? NoTax : AuGstTaxType;
            // Example: a net of 123.45 gives 12.345, which rounds to 12.35. If the line records
            // 12.34, the variance is -0.01 and a warning follows.
            var expectedTax = taxType == NoTax ? 0 : RoundTax(line.NetAmount * AuGstRate);
            var actualTax = RoundTax(line.TaxAmount);

            return new TaxCalculationLineRecord(
                index + 1,
                line.Description,
                line.AccountCode,
                taxType,
                line.NetAmount,
                expectedTax,
                actualTax,
                RoundTax(actualTax - expectedTax),
                line.GrossAmount);
        }).ToArray();

        // Any nonzero variance, even one cent, makes the calculation invalid.
        var warnings = lines
            .Where(line => line.Variance != 0)
            .Select(line => $"Line {line.LineNumber} tax variance is {line.Variance:0.00}.")
            .ToArray();

        // Document totals are passed through from the draft unchanged; only the lines are
        // recomputed.
        return new TaxCalculationRecord(
            draft.Id.Value,
            AuGstRegion,
            AuGstBasis,
            TaxRoundingBasis,
            draft.NetTotal,
            draft.TaxTotal,
            draft.GrossTotal,
            warnings.Length == 0,
            warnings,
            lines);
    }

    /// <summary>
    /// Throws ArgumentException, with all line warnings joined by spaces, when the draft would fail
    /// the GST check.
    /// </summary>
    public void EnsurePostingTaxValid(DraftAccountingDocument draft)
    {
        var calculation = Calculate(draft);
        if (!calculation.IsValid)
        {
            throw new ArgumentException($"Draft tax does not match the {calculation.Region} tax basis: {string.Join(" ", calculation.Warnings)}");
        }
    }

    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        if (!await store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken))
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    /// <summary>
    /// Midpoints round away from zero, so 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal RoundTax(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
