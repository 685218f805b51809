/*
 * Provides a local implementation of IAccountingClient that builds its own set of application
 * services over one IJalsavoStore and forwards each call to one of them. A single
 * PostingAuthorityService instance is shared by the draft, lifecycle, cutover, posting, payment
 * and correction services, and posting also receives the tax calculation and cutover services.
 * Command-based methods pass the command through unchanged. Query methods add the client's fixed
 * OrganisationId and ActorUserId. Invoice preview and company metadata are produced in memory
 * without calling the store. The client keeps no mutable state after construction, so every call
 * is scoped to the organisation and actor supplied when it was created.
 */
using Jalsavo.Application.Contacts;
using Jalsavo.Domain.Accounting;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Application.DocumentRendering;
using Jalsavo.Application.Persistence;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Local service-layer adapter for the Accounting client contract used by future hosts.
/// </summary>
public sealed class LocalAccountingClient : IAccountingClient
{
    /// <summary>
    /// Fixed at construction and passed as the organisation scope to every query-style call below;
    /// command-style calls do not use it.
    /// </summary>
    public Guid OrganisationId { get; }
    /// <summary>
    /// Fixed at construction and passed as the acting user to every query-style call; commands
    /// carry whatever actor they were built with.
    /// </summary>
    public Guid ActorUserId { get; }
    /// <summary>
    /// One service instance per area, all built in the constructor over the same store; none is
    /// replaced afterwards.
    /// </summary>
    private readonly ContactApplicationService _contacts;
    private readonly AccountingDraftApplicationService _drafts;
    private readonly DraftLifecycleApplicationService _lifecycle;
    private readonly PostingApplicationService _posting;
    private readonly PaymentApplicationService _payments;
    private readonly CorrectionApplicationService _corrections;
    private readonly TaxCalculationService _taxCalculation;
    private readonly CutoverApplicationService _cutover;
    /// <summary>
    /// Shared authority service handed to most of the other services, so they all consult the same
    /// instance.
    /// </summary>
    private readonly PostingAuthorityService _authority;
    private readonly InvoiceDocumentRenderer _invoiceRenderer;
    /// <summary>
    /// Normalised display name returned by GetCompanyMetadataAsync; never null or blank after
    /// construction.
    /// </summary>
    private readonly string _companyName;

    /// <summary>
    /// Creates a local adapter for an organisation.
    /// </summary>
    /// <param name="store">Local store used to execute the command.</param>
    /// <param name="organisation">Organisation scope for the command.</param>
    /// <param name="actorUserId">Actor user performing the command.</param>
    /// <param name="invoiceRenderer">Invoice renderer owned by application/client boundary.</param>
    public LocalAccountingClient(
        IJalsavoStore store,
        Organisation organisation,
        UserId actorUserId,
        InvoiceDocumentRenderer? invoiceRenderer = null)
        : this(store, organisation.Id.Value, actorUserId.Value, organisation.Name, invoiceRenderer)
    {
    }

    /// <summary>
    /// Creates a local adapter for a company identifier and display name.
    /// </summary>
    /// <param name="store">Local store used to execute the command.</param>
    /// <param name="organisationId">Organisation identifier.</param>
    /// <param name="actorUserId">Actor user performing the command.</param>
    /// <param name="companyName">Company display name.</param>
    /// <param name="invoiceRenderer">Invoice renderer owned by application/client boundary.</param>
    public LocalAccountingClient(
        IJalsavoStore store,
        Guid organisationId,
        Guid actorUserId,
        string companyName,
        InvoiceDocumentRenderer? invoiceRenderer = null)
    {
        // The Organisation-based constructor chains here with organisation.Id.Value,
        // actorUserId.Value and organisation.Name, so both constructors end up with the same
        // state.
        OrganisationId = organisationId;
        ActorUserId = actorUserId;
        // A null, empty or whitespace-only name falls back to the literal default; any other name
        // is trimmed, for example "  Example Co  " becomes "Example Co".
        _companyName = string.IsNullOrWhiteSpace(companyName) ? "Jalsavo Company" : companyName.Trim();
        // The authority service must be built before the services that take it as a constructor
        // argument.
        _authority = new PostingAuthorityService(store);
        _contacts = new ContactApplicationService(store);
        _drafts = new AccountingDraftApplicationService(store, _authority);
        _lifecycle = new DraftLifecycleApplicationService(store, _authority);
        _cutover = new CutoverApplicationService(store, _authority);
        // Tax calculation and cutover must both exist before the posting service, which receives
        // them together with the authority service.
        _taxCalculation = new TaxCalculationService(store);
        _posting = new PostingApplicationService(store, _taxCalculation, _cutover, _authority);
        _payments = new PaymentApplicationService(store, _authority);
        _corrections = new CorrectionApplicationService(store, _authority);
        // When the caller supplies no renderer, a new default InvoiceDocumentRenderer is created,
        // so _invoiceRenderer is never null.
        _invoiceRenderer = invoiceRenderer ?? new InvoiceDocumentRenderer();
    }

    /// <summary>
    /// The command is forwarded as is; the client's OrganisationId and ActorUserId are not applied
    /// to it, so the command carries its own scope.
    /// </summary>
    public Task<ContactRecord> CreateContactAsync(CreateContactCommand command, CancellationToken cancellationToken = default) =>
        _contacts.CreateContactAsync(command, cancellationToken);

    public Task<ContactRecord> UpdateContactAsync(UpdateContactCommand command, CancellationToken cancellationToken = default) =>
        _contacts.UpdateContactAsync(command, cancellationToken);

    /// <summary>
    /// Query methods like this one insert the client's OrganisationId and ActorUserId around the
    /// caller's identifier, in the order the service expects.
    /// </summary>
    public Task<ContactRecord> GetContactAsync(Guid contactId, CancellationToken cancellationToken = default) =>
        _contacts.GetContactAsync(OrganisationId, contactId, ActorUserId, cancellationToken);

    public Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(CancellationToken cancellationToken = default) =>
        _contacts.ListAuditEventsAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<DraftAccountingDocumentRecord> CreateDraftAsync(CreateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) =>
        _drafts.CreateDraftAsync(command, cancellationToken);

    public Task<DraftAccountingDocumentRecord> UpdateDraftAsync(UpdateDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) =>
        _drafts.UpdateDraftAsync(command, cancellationToken);

    public Task<DraftAccountingDocumentRecord> GetDraftAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        _drafts.GetDraftAsync(OrganisationId, draftId, ActorUserId, cancellationToken);

    public Task<IReadOnlyList<DraftAccountingDocumentRecord>> ListDraftsAsync(CancellationToken cancellationToken = default) =>
        _drafts.ListDraftsAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task DiscardDraftAsync(DiscardDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) =>
        _drafts.DiscardDraftAsync(command, cancellationToken);

    /// <summary>
    /// State transitions go to the lifecycle service, while create, update, get, list and discard
    /// go to the draft service.
    /// </summary>
    public Task<DraftAccountingDocumentRecord> TransitionDraftAsync(TransitionDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) =>
        _lifecycle.TransitionDraftAsync(command, cancellationToken);

    /// <summary>
    /// Posting and reversal share the posting service, which was built with tax calculation,
    /// cutover and authority, so those rules apply there.
    /// </summary>
    public Task<PostedLedgerEntryRecord> PostDraftAsync(PostDraftAccountingDocumentCommand command, CancellationToken cancellationToken = default) =>
        _posting.PostDraftAsync(command, cancellationToken);

    public Task<PostedLedgerEntryRecord> ReverseLedgerEntryAsync(ReverseLedgerEntryCommand command, CancellationToken cancellationToken = default) =>
        _posting.ReverseLedgerEntryAsync(command, cancellationToken);

    public Task<IReadOnlyList<PostedLedgerEntryRecord>> ListLedgerEntriesAsync(CancellationToken cancellationToken = default) =>
        _posting.ListLedgerEntriesAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<PaymentRecord> RecordPaymentAsync(RecordPaymentCommand command, CancellationToken cancellationToken = default) =>
        _payments.RecordPaymentAsync(command, cancellationToken);

    public Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(CancellationToken cancellationToken = default) =>
        _payments.ListPaymentsAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<SettlementStateRecord> GetSettlementStateAsync(Guid sourceDraftId, CancellationToken cancellationToken = default) =>
        _payments.GetSettlementStateAsync(OrganisationId, sourceDraftId, ActorUserId, cancellationToken);

    public Task<CorrectionRecord> VoidPostedDocumentAsync(VoidPostedDocumentCommand command, CancellationToken cancellationToken = default) =>
        _corrections.VoidPostedDocumentAsync(command, cancellationToken);

    public Task<CorrectionRecord> CreateCreditNoteAsync(CreateCreditNoteCommand command, CancellationToken cancellationToken = default) =>
        _corrections.CreateCreditNoteAsync(command, cancellationToken);

    public Task<CorrectionRecord> WriteOffDocumentBalanceAsync(WriteOffDocumentBalanceCommand command, CancellationToken cancellationToken = default) =>
        _corrections.WriteOffDocumentBalanceAsync(command, cancellationToken);

    public Task<IReadOnlyList<CorrectionRecord>> ListCorrectionsAsync(CancellationToken cancellationToken = default) =>
        _corrections.ListCorrectionsAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<TaxCalculationRecord> CalculateDraftTaxAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        _taxCalculation.CalculateDraftTaxAsync(OrganisationId, draftId, ActorUserId, cancellationToken);

    public Task<CutoverStateRecord> GetCutoverStateAsync(CancellationToken cancellationToken = default) =>
        _cutover.GetCutoverStateAsync(OrganisationId, ActorUserId, cancellationToken);

    /// <summary>
    /// The raw cutover settings are forwarded unchanged after the client's organisation and actor,
    /// which come first in the service's argument order.
    /// </summary>
    public Task<CutoverStateRecord> UpdateCutoverStateAsync(string connectionMode, DateTime? cutoverDateUtc, bool openingBalancesAccepted, string openingBalanceBasis, CancellationToken cancellationToken = default) =>
        _cutover.UpdateCutoverStateAsync(OrganisationId, ActorUserId, connectionMode, cutoverDateUtc, openingBalancesAccepted, openingBalanceBasis, cancellationToken);

    public Task<PostingAuthorityStateRecord> GetPostingAuthorityStateAsync(CancellationToken cancellationToken = default) =>
        _authority.GetAuthorityStateAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<PostingAuthorityStateRecord> UpdatePostingAuthorityStateAsync(UpdatePostingAuthorityCommand command, CancellationToken cancellationToken = default) =>
        _authority.UpdateAuthorityStateAsync(command, cancellationToken);

    public Task<PostedTrialBalanceReport> BuildTrialBalanceAsync(CancellationToken cancellationToken = default) =>
        _posting.BuildTrialBalanceAsync(OrganisationId, ActorUserId, cancellationToken);

    /// <summary>
    /// A null accountCode is forwarded as null; how the service treats it is decided there.
    /// </summary>
    public Task<GeneralLedgerReport> BuildGeneralLedgerAsync(string? accountCode = null, CancellationToken cancellationToken = default) =>
        _posting.BuildGeneralLedgerAsync(OrganisationId, ActorUserId, accountCode, cancellationToken);

    public Task<ProfitAndLossReport> BuildProfitAndLossAsync(CancellationToken cancellationToken = default) =>
        _posting.BuildProfitAndLossAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<BalanceSheetReport> BuildBalanceSheetAsync(CancellationToken cancellationToken = default) =>
        _posting.BuildBalanceSheetAsync(OrganisationId, ActorUserId, cancellationToken);

    public Task<TaxSummaryReport> BuildTaxSummaryAsync(CancellationToken cancellationToken = default) =>
        _posting.BuildTaxSummaryAsync(OrganisationId, ActorUserId, cancellationToken);

    /// <summary>
    /// This method is not async, so a parse failure throws directly to the caller instead of being
    /// returned as a faulted Task.
    /// </summary>
    public Task<AgedDocumentsReport> BuildAgedDocumentsAsync(string documentType, CancellationToken cancellationToken = default)
    {
        // The parse ignores case, so "invoice" matches a member named Invoice. It throws
        // ArgumentNullException for null and ArgumentException for an unknown name. A numeric
        // string such as "7" parses even if no member has that value.
        var type = Enum.Parse<AccountingDocumentType>(documentType, true);
        return _posting.BuildAgedDocumentsAsync(OrganisationId, ActorUserId, type, cancellationToken);
    }

    public Task<LedgerEntryDrilldownReport> BuildLedgerEntryDrilldownAsync(Guid ledgerEntryId, CancellationToken cancellationToken = default) =>
        _posting.BuildLedgerEntryDrilldownAsync(OrganisationId, ledgerEntryId, ActorUserId, cancellationToken);

    /// <summary>
    /// Rendering is synchronous and needs no store; the result is wrapped in an already completed
    /// Task.
    /// </summary>
    public Task<Jalsavo.Application.DocumentRendering.RenderedDocument> RenderInvoicePreviewAsync(
        Jalsavo.Application.DocumentRendering.InvoiceRenderModel model,
        Jalsavo.Application.DocumentRendering.InvoiceLayoutTemplate template,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before rendering starts; a token cancelled during
        // RenderHtml has no effect.
        cancellationToken.ThrowIfCancellationRequested();
        // Any exception from RenderHtml propagates synchronously rather than through the returned
        // Task.
        return Task.FromResult(_invoiceRenderer.RenderHtml(model, template));
    }

    public Task<AccountingCompanyMetadataRecord> GetCompanyMetadataAsync(CancellationToken cancellationToken = default)
    {
        // The check runs before the record is built, so a cancelled token throws
        // OperationCanceledException directly.
        cancellationToken.ThrowIfCancellationRequested();
        // The record is built only from constructor values: the organisation id, the normalised
        // company name, a fixed literal string and the actor id.
        return Task.FromResult(new AccountingCompanyMetadataRecord(
            OrganisationId,
            _companyName,
            "LocalAccountingClient",
            ActorUserId));
    }
}
