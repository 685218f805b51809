/*
 * Implements the accounting client interface for one organisation and one acting user. It holds an
 * HTTP client, the two identifiers and a request builder that stamps an actor header. Every
 * contact, draft, ledger, payment, correction, tax, cutover, authority, report, rendering and
 * metadata operation goes through a shared helper that throws NotImplementedException. The
 * exception is raised at call time, not when a returned task is awaited. No member sends a
 * request, and the only state is the identifiers and HTTP client fixed at construction.
 */
using System.Net.Http.Json;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.DocumentRendering;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// The primary constructor captures its parameters. httpClient is reached only through the private
/// HttpClient property. The two Guids are copied into get-only properties once and never change for
/// the life of the instance.
/// </summary>
public sealed class HttpAccountingClient(HttpClient httpClient, Guid organisationId, Guid actorUserId) : IAccountingClient
{
    /// <summary>
    /// Header name that CreateRequest attaches to each message it builds, carrying ActorUserId as
    /// its value.
    /// </summary>
    private const string ActorHeaderName = "X-Jalsavo-UserId";
    private HttpClient HttpClient => httpClient;
    /// <summary>
    /// There is no setter, so one client instance stays bound to the organisation passed at
    /// construction.
    /// </summary>
    public Guid OrganisationId { get; } = organisationId;
    /// <summary>
    /// This is the value CreateRequest writes into the actor header. Guid.ToString uses the default
    /// format of 32 hex digits with hyphens.
    /// </summary>
    public Guid ActorUserId { get; } = actorUserId;

    /// <summary>
    /// Like every operation below, this ignores its arguments and cancellation token and calls
    /// NotMoved. Because the method is not async, the exception surfaces at the call site before
    /// any await.
    /// </summary>
    public Task<ContactRecord> CreateContactAsync(CreateContactCommand command, CancellationToken cancellationToken = default) => NotMoved<ContactRecord>();
    public Task<ContactRecord> UpdateContactAsync(UpdateContactCommand command, CancellationToken cancellationToken = default) => NotMoved<ContactRecord>();
    /// <summary>
    /// The nullable type argument only matches the interface signature. No null is ever returned,
    /// because NotMoved throws first.
    /// </summary>
    public Task<ContactRecord?> GetContactAsync(Guid contactId, CancellationToken cancellationToken = default) => NotMoved<ContactRecord?>();
    public Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(CancellationToken cancellationToken = default) => NotMoved<IReadOnlyList<AuditEventRecord>>();
    public Task<DraftAccountingDocumentRecord> CreateDraftAsync(CreateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved<DraftAccountingDocumentRecord>();
    public Task<DraftAccountingDocumentRecord> UpdateDraftAsync(UpdateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved<DraftAccountingDocumentRecord>();
    public Task<DraftAccountingDocumentRecord?> GetDraftAsync(Guid draftId, CancellationToken cancellationToken = default) => NotMoved<DraftAccountingDocumentRecord?>();
    public Task<IReadOnlyList<DraftAccountingDocumentRecord>> ListDraftsAsync(CancellationToken cancellationToken = default) => NotMoved<IReadOnlyList<DraftAccountingDocumentRecord>>();
    /// <summary>
    /// Uses the non-generic NotMoved because this interface member returns a plain Task.
    /// </summary>
    public Task DiscardDraftAsync(DiscardDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved();
    public Task<DraftAccountingDocumentRecord> TransitionDraftAsync(TransitionDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved<DraftAccountingDocumentRecord>();
    public Task<PostedLedgerEntryRecord> PostDraftAsync(PostDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved<PostedLedgerEntryRecord>();
    public Task<PostedLedgerEntryRecord> ReverseLedgerEntryAsync(ReverseLedgerEntryCommand command, CancellationToken cancellationToken = default) => NotMoved<PostedLedgerEntryRecord>();
    public Task<IReadOnlyList<PostedLedgerEntryRecord>> ListLedgerEntriesAsync(CancellationToken cancellationToken = default) => NotMoved<IReadOnlyList<PostedLedgerEntryRecord>>();
    public Task<PaymentRecord> RecordPaymentAsync(RecordPaymentCommand command, CancellationToken cancellationToken = default) => NotMoved<PaymentRecord>();
    public Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(CancellationToken cancellationToken = default) => NotMoved<IReadOnlyList<PaymentRecord>>();
    public Task<SettlementStateRecord> GetSettlementStateAsync(Guid sourceDraftId, CancellationToken cancellationToken = default) => NotMoved<SettlementStateRecord>();
    public Task<CorrectionRecord> VoidPostedDocumentAsync(VoidPostedDocumentCommand command, CancellationToken cancellationToken = default) => NotMoved<CorrectionRecord>();
    public Task<CorrectionRecord> CreateCreditNoteAsync(CreateCreditNoteCommand command, CancellationToken cancellationToken = default) => NotMoved<CorrectionRecord>();
    public Task<CorrectionRecord> WriteOffDocumentBalanceAsync(WriteOffDocumentBalanceCommand command, CancellationToken cancellationToken = default) => NotMoved<CorrectionRecord>();
    public Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(CancellationToken cancellationToken = default) => NotMoved<IReadOnlyList<CorrectionRecord>>();
    public Task<TaxCalculationRecord> CalculateDraftTaxAsync(Guid draftId, CancellationToken cancellationToken = default) => NotMoved<TaxCalculationRecord>();
    public Task<CutoverStateRecord> GetCutoverStateAsync(CancellationToken cancellationToken = default) => NotMoved<CutoverStateRecord>();
    /// <summary>
    /// The four cutover settings arrive as loose parameters rather than as a command object, but
    /// they are discarded like every other input.
    /// </summary>
    public Task<CutoverStateRecord> UpdateCutoverStateAsync(string connectionMode, DateTime? cutoverDateUtc, bool openingBalancesAccepted, string openingBalanceBasis, CancellationToken cancellationToken = default) => NotMoved<CutoverStateRecord>();
    public Task<PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(CancellationToken cancellationToken = default) => NotMoved<PostingAuthorityStateRecord>();
    public Task<PostingAuthorityStateRecord> UpdatePostingAuthorityStateAsync(UpdatePostingAuthorityCommand command, CancellationToken cancellationToken = default) => NotMoved<PostingAuthorityStateRecord>();
    public Task<PostedTrialBalanceReport> BuildTrialBalanceAsync(CancellationToken cancellationToken = default) => NotMoved<PostedTrialBalanceReport>();
    public Task<GeneralLedgerReport> BuildGeneralLedgerAsync(string? accountCode = null, CancellationToken cancellationToken = default) => NotMoved<GeneralLedgerReport>();
    public Task<ProfitAndLossReport> BuildProfitAndLossAsync(CancellationToken cancellationToken = default) => NotMoved<ProfitAndLossReport>();
    public Task<BalanceSheetReport> BuildBalanceSheetAsync(CancellationToken cancellationToken = default) => NotMoved<BalanceSheetReport>();
    public Task<TaxSummaryReport> BuildTaxSummaryAsync(CancellationToken cancellationToken = default) => NotMoved<TaxSummaryReport>();
    public Task<AgedDocumentsReport> BuildAgedDocumentsAsync(string documentType, CancellationToken cancellationToken = default) => NotMoved<AgedDocumentsReport>();
    public Task<LedgerEntryDrilldownReport> BuildLedgerEntryDrilldownAsync(Guid ledgerEntryId, CancellationToken cancellationToken = default) => NotMoved<LedgerEntryDrilldownReport>();
    /// <summary>
    /// The render model and layout template are not inspected, so no RenderedDocument is produced
    /// for any input.
    /// </summary>
    public Task<RenderedDocument> RenderInvoicePreviewAsync(InvoiceRenderModel model, InvoiceLayoutTemplate template, CancellationToken cancellationToken = default) => NotMoved<RenderedDocument>();
    public Task<AccountingCompanyMetadataRecord> GetCompanyMetadataAsync(CancellationToken cancellationToken = default) => NotMoved<AccountingCompanyMetadataRecord>();

    /// <summary>
    /// Declared to return Task so it fits an expression-bodied member. The throw means it never
    /// returns, and callers receive NotImplementedException synchronously.
    /// </summary>
    private static Task NotMoved() => throw new NotImplementedException("HttpAccountingClient establishes the authority boundary; API migration is intentionally out of scope for this refactor.");
    /// <summary>
    /// Generic twin for members returning Task&lt;T&gt;. T only satisfies the signature:
    /// NotMoved&lt;ContactRecord&gt;() throws before any Task&lt;ContactRecord&gt; exists.
    /// </summary>
    private static Task<T> NotMoved<T>() => throw new NotImplementedException("HttpAccountingClient establishes the authority boundary; API migration is intentionally out of scope for this refactor.");
    /// <summary>
    /// Builds a message for the given method and path with the actor header already set. The caller
    /// receives a new HttpRequestMessage each time.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        // Headers.Add appends rather than replaces. Since each call creates a fresh message,
        // exactly one actor value is present per request.
        request.Headers.Add(ActorHeaderName, ActorUserId.ToString());
        return request;
    }
}

/// <summary>
/// Positional record, so equality compares all four values. It pairs the organisation and actor
/// Guids with a company name and an AuthorityMode string that nothing here limits to particular
/// values.
/// </summary>
public sealed record AccountingCompanyMetadataRecord(Guid OrganisationId, string CompanyName, string AuthorityMode, Guid ActorUserId);
