/*
 * Turns locally created contacts, whose source ids start with LOCAL-CON-, into accounting contacts
 * and invoice customer options. Contact overlays in the company file database carry a JSON
 * payload. Once a contact is created or updated through the accounting client, its id is written
 * back under localContactId, and later saves use that id to update the contact instead of creating
 * another. Static helpers upsert customer options keyed by contact id and rebuild the currency
 * category list. The combined entry point runs legacy recovery before it loads publishing
 * candidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Sync;
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

/// <summary>
/// Projects locally created contacts into application contacts and invoice customer options.
/// </summary>
public sealed class LocalContactCustomerProjectionService
{
    private LocalCompanyFileDatabase _database;
    private IAccountingClient _accountingClient;

    public LocalContactCustomerProjectionService(LocalCompanyFileDatabase database, IAccountingClient accountingClient)
    {
        _database = database;
        _accountingClient = accountingClient;
    }

    public static int RecoverLegacyLocalContacts(
        LocalCompanyFileDatabase database,
        IAccountingClient accountingClient,
        IEnumerable<LocalContactOverlayRecord> overlays)
    {
        var recovered = 0;
        // Only LOCAL-CON- overlays count. The prefix, type and status checks ignore case, and each
        // source id keeps just its newest overlay, which is skipped when it is discarded.
        foreach (var overlay in overlays
            .Where(item => item.SourceContactId.StartsWith("LOCAL-CON-", StringComparison.OrdinalIgnoreCase))
            .Where(item => string.Equals(item.OverlayType, LocalContactOverlayType.LocalContact.ToString(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.SourceContactId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.CreatedAt).First())
            .Where(item => !string.Equals(item.Status, "Discarded", StringComparison.OrdinalIgnoreCase)))
        {
            // A payload of JSON null becomes an empty dictionary, so the checks below simply skip
            // it.
            var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(overlay.PayloadJson)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An overlay that already holds a parseable contact id is already linked; only
            // overlays with a missing or unparseable id are recovered.
            if (payload.TryGetValue("localContactId", out var currentLocalContactId)
                && Guid.TryParse(currentLocalContactId, out _))
            {
                continue;
            }

            // Without a display name no contact can be created, so the overlay is left as it is.
            var displayName = payload.GetValueOrDefault("displayName")?.Trim();
            if (string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            var email = payload.GetValueOrDefault("email")?.Trim();
            // Save looks for an existing contact id first and creates a contact only when none is
            // found.
            var service = new LocalContactCustomerProjectionService(database, accountingClient);
            var projected = service.Save(overlay.SourceContactId, displayName, email, payload);
            payload["localContactId"] = projected.ContactId.ToString("D");
            // Writing a new revision with a fresh CreatedAt makes this the newest overlay for the
            // source id. Because it now holds localContactId, the next run skips it.
            database.SaveContactOverlay(overlay with
            {
                CreatedAt = DateTime.UtcNow,
                Revision = overlay.Revision + 1,
                PayloadJson = JsonSerializer.Serialize(payload)
            });
            recovered++;
        }

        // Counts only the overlays that got a new contact link, not all the overlays scanned.
        return recovered;
    }

    /// <summary>
    /// Non-local references return null and leave the payload untouched. For local ones the payload
    /// is changed in place to hold the contact id, and the caller must persist it.
    /// </summary>
    public static ContactRecord? SaveIfLocal(
        LocalCompanyFileDatabase database,
        IAccountingClient accountingClient,
        string sourceReference,
        string displayName,
        string? email,
        Dictionary<string, string> pendingPayload)
    {
        if (!sourceReference.StartsWith("LOCAL-CON-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var service = new LocalContactCustomerProjectionService(database, accountingClient);
        var contact = service.Save(sourceReference, displayName, email, pendingPayload);
        pendingPayload["localContactId"] = contact.ContactId.ToString("D");
        return contact;
    }

    /// <summary>
    /// Each client call is blocked on with GetAwaiter().GetResult(), so this holds the calling
    /// thread until the call finishes. An update sends the revision it has just read back with the
    /// new name and email.
    /// </summary>
    public ContactRecord Save(string sourceReference, string displayName, string? email, IReadOnlyDictionary<string, string> pendingPayload)
    {
        var existingId = FindExistingContactId(sourceReference, pendingPayload);
        if (existingId is null)
        {
            return _accountingClient.CreateContactAsync(new CreateContactCommand(_accountingClient.OrganisationId, _accountingClient.ActorUserId, displayName, email)).GetAwaiter().GetResult();
        }

        var current = _accountingClient.GetContactAsync(existingId.Value).GetAwaiter().GetResult();
        return _accountingClient.UpdateContactAsync(new UpdateContactCommand(_accountingClient.OrganisationId, existingId.Value, _accountingClient.ActorUserId, current!.Revision, displayName, email)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Matching is by ContactId. An existing entry is replaced at the same index, so the list order
    /// stays the same. A blank currency becomes "AUD"; otherwise it is trimmed and upper-cased, so
    /// " nzd" becomes "NZD".
    /// </summary>
    public static void UpsertCustomer(ObservableCollection<InvoiceCustomerOptionViewModel> customers, ContactRecord contact, string currencyCode)
    {
        var existing = customers.FirstOrDefault(item => item.ContactId == contact.ContactId);
        var projected = new InvoiceCustomerOptionViewModel(contact.ContactId, contact.DisplayName, string.IsNullOrWhiteSpace(currencyCode) ? "AUD" : currencyCode.Trim().ToUpperInvariant());
        if (existing is null)
        {
            customers.Add(projected);
        }
        else
        {
            customers[customers.IndexOf(existing)] = projected;
        }
    }

    /// <summary>
    /// Candidates whose LocalContactId is not a Guid are skipped. The organisation id and dates are
    /// filled with empty values because UpsertCustomer reads only the id and display name.
    /// </summary>
    public static void MergeCustomers(ObservableCollection<InvoiceCustomerOptionViewModel> customers, IEnumerable<ProviderPublishingContactCandidate> candidates, string currencyCode)
    {
        foreach (var candidate in candidates)
        {
            if (Guid.TryParse(candidate.LocalContactId, out var contactId))
            {
                UpsertCustomer(customers, new ContactRecord(contactId, Guid.Empty, candidate.DisplayName, candidate.Email, candidate.LocalRevision, DateTime.MinValue, DateTime.MinValue), currencyCode);
            }
        }
    }

    /// <summary>
    /// The category list is rebuilt from scratch: "All customers" first, then each currency of the
    /// non-placeholder customers once, ignoring case and sorted. For example, AUD, NZD and AUD give
    /// All customers, AUD, NZD.
    /// </summary>
    public static void MergeCustomersAndCategories(
        ObservableCollection<InvoiceCustomerOptionViewModel> customers,
        ObservableCollection<string> categories,
        IEnumerable<ProviderPublishingContactCandidate> candidates,
        string currencyCode)
    {
        MergeCustomers(customers, candidates, currencyCode);
        categories.Clear();
        categories.Add("All customers");
        foreach (var currency in customers
                     .Where(customer => !customer.IsPlaceholder)
                     .Select(customer => customer.CurrencyCode)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
        {
            categories.Add(currency);
        }
    }

    /// <summary>
    /// Recovers legacy local contacts before reading publication candidates,
    /// then projects the visible candidates. Publishing must not be the recovery path.
    /// </summary>
    public static void RecoverLegacyLocalContactsAndMergeCustomersAndCategories(
        LocalCompanyFileDatabase database,
        IAccountingClient accountingClient,
        IEnumerable<LocalContactOverlayRecord> overlays,
        ObservableCollection<InvoiceCustomerOptionViewModel> customers,
        ObservableCollection<string> categories,
        Guid organisationId,
        string currencyCode)
    {
        RecoverLegacyLocalContacts(database, accountingClient, overlays);
        // Candidates are loaded for the organisationId passed in, which can differ from the
        // accounting client's organisation used during recovery.
        MergeCustomersAndCategories(customers, categories, database.LoadLocalContactPublishingCandidates(organisationId), currencyCode);
    }

    /// <summary>
    /// The payload's own localContactId wins. Otherwise the newest non-discarded LocalContact
    /// overlay for the same source reference, matched ignoring case within the client's
    /// organisation, is read for its stored id. If neither gives an id, the result is null and Save
    /// creates a contact.
    /// </summary>
    private Guid? FindExistingContactId(string sourceReference, IReadOnlyDictionary<string, string> pendingPayload)
    {
        if (pendingPayload.TryGetValue("localContactId", out var payloadId) && Guid.TryParse(payloadId, out var contactId))
        {
            return contactId;
        }

        var overlay = _database.LoadContactOverlays(_accountingClient.OrganisationId)
            .Where(overlay => string.Equals(overlay.SourceContactId, sourceReference, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(overlay.OverlayType, LocalContactOverlayType.LocalContact.ToString(), StringComparison.OrdinalIgnoreCase)
                              && !string.Equals(overlay.Status, "Discarded", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(overlay => overlay.CreatedAt)
            .FirstOrDefault();
        if (overlay is null)
        {
            return null;
        }

        // The parsed document is disposed when the method returns, which releases its pooled
        // buffers.
        using var document = JsonDocument.Parse(overlay.PayloadJson);
        return document.RootElement.TryGetProperty("localContactId", out var id) && Guid.TryParse(id.GetString(), out contactId)
            ? contactId
            : null;
    }
}
