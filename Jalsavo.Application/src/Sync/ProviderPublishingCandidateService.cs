/*
 * Reads local contacts and posted sales invoices from the candidate source and queues provider
 * create operations for those that have no remote mapping yet. Contacts are queued as soon as they
 * are found to be unmapped. Each invoice first has its earlier blocker tasks resolved, then must
 * pass checks on dates, lines, a confirmed contact mapping and per-line account/item references.
 * An invoice that fails a check gets an open "InvoicePublicationBlocked" sync task with a
 * hash-derived id instead of an operation. Mappings and sync tasks go through the shared store,
 * and each queue call builds its own outbox service over that same store.
 */
namespace Jalsavo.Application.Sync;

using System.Text.Json;

/// <summary>
/// One locally loaded invoice line; AccountCode is later resolved through the candidate source into
/// remote account and item ids.
/// </summary>
public sealed record ProviderPublishingInvoiceLineCandidate(
    string Description,
    string AccountCode,
    decimal Quantity,
    decimal UnitAmount,
    decimal TaxAmount);

/// <summary>
/// Dates are nullable because a missing date becomes a blocker task rather than a load failure.
/// </summary>
public sealed record ProviderPublishingInvoiceCandidate(
    string LocalInvoiceId,
    Guid SourceDraftId,
    int LocalRevision,
    string DocumentNumber,
    string LocalContactId,
    DateOnly? TransactionDate,
    DateOnly? DueDate,
    string CurrencyCode,
    decimal Total,
    IReadOnlyList<ProviderPublishingInvoiceLineCandidate> Lines);

/// <summary>
/// ItemRemoteId may be null or blank, which validation accepts for every provider except "QBO".
/// </summary>
public sealed record ProviderPublishingLineReferences(string AccountRemoteId, string? ItemRemoteId);

/// <summary>Loads local publishing candidates and turns eligibility into durable Outbox work.</summary>
public sealed class ProviderPublishingCandidateService
{
    private readonly IProviderPublishingCandidateSource candidateSource;
    /// <summary>
    /// Holds remote mappings and sync tasks, and is also handed to every outbox service built
    /// below.
    /// </summary>
    private readonly IProviderPublishingStore store;

    public ProviderPublishingCandidateService(
        IProviderPublishingCandidateSource candidateSource,
        IProviderPublishingStore store)
    {
        this.candidateSource = candidateSource;
        this.store = store;
    }

    /// <summary>
    /// Returns only the operations queued by this call. A contact with a mapping for this binding
    /// is skipped whatever that mapping's state is.
    /// </summary>
    public IReadOnlyList<ProviderOutboundOperationRecord> QueueEligibleContacts(
        Guid organisationId,
        Guid bindingId,
        DateTime? nowUtc = null)
    {
        var outbox = new ProviderPublishingOutboxService(this.store, new ProviderPublishingEligibilityService());
        var queued = new List<ProviderOutboundOperationRecord>();
        foreach (var candidate in this.candidateSource.LoadLocalContactPublishingCandidates(organisationId))
        {
            if (this.store.GetProviderRemoteMapping(organisationId, bindingId, "Contact", candidate.LocalContactId) is not null)
            {
                continue;
            }

            // The publishing state carries the local revision, no remote revision and Unmapped.
            // nowUtc is passed through as given, possibly null, unlike the invoice path.
            queued.Add(outbox.QueueCreate(
                organisationId,
                bindingId,
                new ProviderRecordPublishingState(
                    "Contact",
                    candidate.LocalContactId,
                    ProviderRecordAuthority.JalsavoOwned,
                    candidate.LocalRevision,
                    null,
                    RemoteMappingState.Unmapped),
                ProviderPublishingOperationKind.CreateContact,
                "contact",
                JsonSerializer.Serialize(new
                {
                    localContactId = candidate.LocalContactId,
                    localRevision = candidate.LocalRevision,
                    displayName = candidate.DisplayName,
                    email = candidate.Email
                }),
                nowUtc));
        }

        return queued;
    }

    /// <summary>
    /// Same flow as contacts, plus blocker bookkeeping. provider and remoteOrganisationId must
    /// match the contact mapping and select line references.
    /// </summary>
    public IReadOnlyList<ProviderOutboundOperationRecord> QueueEligibleSalesInvoices(
        Guid organisationId,
        Guid bindingId,
        string provider,
        string remoteOrganisationId,
        DateTime? nowUtc = null)
    {
        var outbox = new ProviderPublishingOutboxService(this.store, new ProviderPublishingEligibilityService());
        var queued = new List<ProviderOutboundOperationRecord>();
        foreach (var candidate in this.candidateSource.LoadPostedSalesInvoicePublishingCandidates(organisationId))
        {
            // Fixed once per candidate so that resolving old blockers, saving a new one and
            // queuing all share one timestamp.
            var admissionNowUtc = nowUtc ?? DateTime.UtcNow;
            // Runs before the mapping check, so an invoice that is already mapped, or now valid,
            // is left with no open blocker. If it still fails, SaveBlocker saves an Open task
            // below, with the same id when the message is unchanged.
            this.ResolveAdmissionBlockers(organisationId, candidate.LocalInvoiceId, admissionNowUtc);
            if (this.store.GetProviderRemoteMapping(organisationId, bindingId, "SalesInvoice", candidate.LocalInvoiceId) is not null)
            {
                continue;
            }

            // contactRemoteId and resolvedLines are meaningful only when this returns null.
            var blockerSummary = this.ValidateInvoiceDependencies(
                organisationId,
                bindingId,
                provider,
                remoteOrganisationId,
                candidate,
                out var contactRemoteId,
                out var resolvedLines);
            if (blockerSummary is not null)
            {
                this.SaveBlocker(organisationId, candidate.LocalInvoiceId, blockerSummary, admissionNowUtc);
                continue;
            }

            // The payload carries the contact's remote id rather than its local id, plus the
            // resolved lines.
            queued.Add(outbox.QueueCreate(
                organisationId,
                bindingId,
                new ProviderRecordPublishingState(
                    "SalesInvoice",
                    candidate.LocalInvoiceId,
                    ProviderRecordAuthority.JalsavoOwned,
                    candidate.LocalRevision,
                    null,
                    RemoteMappingState.Unmapped),
                ProviderPublishingOperationKind.CreateSalesInvoice,
                "sales-invoice",
                JsonSerializer.Serialize(new
                {
                    localInvoiceId = candidate.LocalInvoiceId,
                    localRevision = candidate.LocalRevision,
                    documentNumber = candidate.DocumentNumber,
                    contactRemoteId,
                    candidate.TransactionDate,
                    candidate.DueDate,
                    candidate.CurrencyCode,
                    candidate.Total,
                    lines = resolvedLines
                }),
                admissionNowUtc));
        }

        return queued;
    }

    /// <summary>
    /// Returns the first failing check's message, or null when publishable. Checks run in order:
    /// dates, then lines, then contact mapping, then each line in turn. An invoice missing its due
    /// date and its lines reports only the date message.
    /// </summary>
    private string? ValidateInvoiceDependencies(
        Guid organisationId,
        Guid bindingId,
        string provider,
        string remoteOrganisationId,
        ProviderPublishingInvoiceCandidate candidate,
        out string? contactRemoteId,
        out IReadOnlyList<object> resolvedLines)
    {
        contactRemoteId = null;
        resolvedLines = [];
        if (candidate.TransactionDate is null || candidate.DueDate is null)
        {
            return "Complete the invoice transaction date and due date before publishing.";
        }

        if (candidate.Lines.Count == 0)
        {
            return "The posted invoice has no publishable lines.";
        }

        var contactMapping = this.store.GetProviderRemoteMapping(
            organisationId,
            bindingId,
            "Contact",
            candidate.LocalContactId);
        // The contact mapping must be Confirmed and belong to the same provider (case-insensitive)
        // and remote organisation (exact match). A Pending mapping, or one from another remote
        // organisation, blocks the invoice.
        if (contactMapping is null
            || contactMapping.State != RemoteMappingState.Confirmed
            || !string.Equals(contactMapping.RemoteSystem, provider, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(contactMapping.RemoteOrganisationId, remoteOrganisationId, StringComparison.Ordinal))
        {
            return "Publish and confirm the local customer before publishing this invoice.";
        }

        contactRemoteId = contactMapping.RemoteEntityId;
        var references = new List<object>();
        foreach (var line in candidate.Lines)
        {
            var resolved = this.candidateSource.ResolveProviderLineReferences(
                provider,
                remoteOrganisationId,
                line.AccountCode);
            // && binds tighter than ||, so this fails when no reference is resolved, or when the
            // provider is QBO in any casing and the item id is blank. For "qbo" with ItemRemoteId
            // " " it fails. For any other provider, a null item id passes.
            if (resolved is null || string.Equals(provider, "QBO", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(resolved.ItemRemoteId))
            {
                // One unresolved line blocks the whole invoice, and references gathered for
                // earlier lines are discarded.
                return $"No unambiguous provider account/item mapping exists for account {line.AccountCode}.";
            }

            references.Add(new
            {
                line.Description,
                line.Quantity,
                line.UnitAmount,
                line.TaxAmount,
                accountRemoteId = resolved.AccountRemoteId,
                itemRemoteId = resolved.ItemRemoteId
            });
        }

        // Set only after every line resolves, so the out value stays empty on any failure.
        resolvedLines = references;
        return null;
    }

    /// <summary>
    /// The id is derived from organisation, invoice and message. The same blocker repeated maps to
    /// one task id, while a changed message produces a separate task. Created and updated times are
    /// both set to nowUtc.
    /// </summary>
    private void SaveBlocker(Guid organisationId, string localInvoiceId, string summary, DateTime nowUtc)
    {
        var id = DeterministicGuid($"invoice-admission|{organisationId:D}|{localInvoiceId}|{summary}");
        this.store.SaveProviderSyncTask(new ProviderSyncTaskRecord(
            id,
            organisationId,
            null,
            "InvoicePublicationBlocked",
            "Open",
            summary,
            JsonSerializer.Serialize(new { localInvoiceId }),
            nowUtc,
            nowUtc));
    }

    /// <summary>
    /// Reloads all of the organisation's sync tasks for each candidate. Type is matched exactly,
    /// while "Resolved" is matched case-insensitively, so tasks already resolved are not rewritten.
    /// </summary>
    private void ResolveAdmissionBlockers(Guid organisationId, string localInvoiceId, DateTime nowUtc)
    {
        foreach (var task in this.store.LoadProviderSyncTasks(organisationId)
                     .Where(task => string.Equals(task.TaskType, "InvoicePublicationBlocked", StringComparison.Ordinal)
                                    && !string.Equals(task.Status, "Resolved", StringComparison.OrdinalIgnoreCase)
                                    && TaskTargetsInvoice(task.DetailJson, localInvoiceId)))
        {
            this.store.SaveProviderSyncTask(task with
            {
                Status = "Resolved",
                UpdatedAtUtc = nowUtc
            });
        }
    }

    /// <summary>
    /// Detail JSON that fails to parse counts as not targeting the invoice, so that task stays
    /// open.
    /// </summary>
    private static bool TaskTargetsInvoice(string detailJson, string localInvoiceId)
    {
        try
        {
            using var document = JsonDocument.Parse(detailJson);
            return document.RootElement.TryGetProperty("localInvoiceId", out var value)
                   && string.Equals(value.GetString(), localInvoiceId, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the UTF-8 text, so equal input strings always
    /// give equal Guids.
    /// </summary>
    private static Guid DeterministicGuid(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return new Guid(bytes.AsSpan(0, 16));
    }
}
