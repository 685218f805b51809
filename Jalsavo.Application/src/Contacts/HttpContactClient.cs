/*
 * Implements the contact client over HTTP. Each method builds a request to an organisation-scoped
 * relative path, adds the acting user's id as a header, sends it through the injected HttpClient
 * and maps the JSON reply to an application record. Every reply passes through EnsureSuccessAsync
 * before its body is read, which turns 403, 404 and 409 into application exceptions and any other
 * failure into HttpRequestException. The paths are relative, so the HttpClient needs a
 * BaseAddress.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jalsavo.Application.Common;
using Jalsavo.Contracts.Audit;
using Jalsavo.Contracts.Contacts;

namespace Jalsavo.Application.Contacts;

public sealed class HttpContactClient(HttpClient httpClient) : ILocalContactClient
{
  /// <summary>
  /// Sent on every request, GETs included, to identify the acting user; ActorUserId never goes into
  /// a request body.
  /// </summary>
  private const string ActorHeaderName = "X-Jalsavo-UserId";
  private readonly HttpClient _httpClient = httpClient;

  public async Task<ContactRecord> CreateContactAsync(
    CreateContactCommand command,
    CancellationToken cancellationToken = default)
  {
    using var request = new HttpRequestMessage(
      HttpMethod.Post,
      $"/organisations/{command.OrganisationId}/contacts");
    request.Headers.Add(ActorHeaderName, command.ActorUserId.ToString());
    request.Content = JsonContent.Create(new CreateContactRequest
    {
      DisplayName = command.DisplayName,
      Email = command.Email
    });

    using var response = await _httpClient.SendAsync(request, cancellationToken);
    // Checked before deserialising, so an error reply is never read as a ContactResponse.
    await EnsureSuccessAsync(response, command.OrganisationId, cancellationToken);
    var contact = await response.Content.ReadFromJsonAsync<ContactResponse>(cancellationToken);
    // A JSON null body reaches ToRecord as null and makes it throw InvalidOperationException.
    return ToRecord(contact);
  }

  public async Task<ContactRecord> UpdateContactAsync(
    UpdateContactCommand command,
    CancellationToken cancellationToken = default)
  {
    using var request = new HttpRequestMessage(
      HttpMethod.Put,
      $"/organisations/{command.OrganisationId}/contacts/{command.ContactId}");
    request.Headers.Add(ActorHeaderName, command.ActorUserId.ToString());
    request.Content = JsonContent.Create(new UpdateContactRequest
    {
      ExpectedRevision = command.ExpectedRevision,
      DisplayName = command.DisplayName,
      Email = command.Email
    });

    using var response = await _httpClient.SendAsync(request, cancellationToken);
    await EnsureSuccessAsync(response, command.OrganisationId, cancellationToken);
    var contact = await response.Content.ReadFromJsonAsync<ContactResponse>(cancellationToken);
    return ToRecord(contact);
  }

  public async Task<ContactRecord> GetContactAsync(
    Guid organisationId,
    Guid contactId,
    Guid actorUserId,
    CancellationToken cancellationToken = default)
  {
    using var request = new HttpRequestMessage(
      HttpMethod.Get,
      $"/organisations/{organisationId}/contacts/{contactId}");
    request.Headers.Add(ActorHeaderName, actorUserId.ToString());

    using var response = await _httpClient.SendAsync(request, cancellationToken);
    await EnsureSuccessAsync(response, organisationId, cancellationToken);
    var contact = await response.Content.ReadFromJsonAsync<ContactResponse>(cancellationToken);
    return ToRecord(contact);
  }

  public async Task<IReadOnlyList<AuditEventRecord>> ListAuditEventsAsync(
    Guid organisationId,
    Guid actorUserId,
    CancellationToken cancellationToken = default)
  {
    using var request = new HttpRequestMessage(
      HttpMethod.Get,
      $"/organisations/{organisationId}/audit-events");
    request.Headers.Add(ActorHeaderName, actorUserId.ToString());

    using var response = await _httpClient.SendAsync(request, cancellationToken);
    await EnsureSuccessAsync(response, organisationId, cancellationToken);
    var auditEvents = await response.Content
      .ReadFromJsonAsync<IReadOnlyList<AuditEventResponse>>(cancellationToken);

    // A JSON null body yields an empty array, so callers never receive null.
    return auditEvents?.Select(ToRecord).ToArray() ?? [];
  }

  private static async Task EnsureSuccessAsync(
    HttpResponseMessage response,
    Guid organisationId,
    CancellationToken cancellationToken)
  {
    if (response.IsSuccessStatusCode)
      return;

    // The body is read only on failure, because the conflict case needs it for the revision
    // numbers.
    var body = await response.Content.ReadAsStringAsync(cancellationToken);
    // Throwing the switch result means every non-success status throws; 404 is reported as a
    // missing Contact on every path, the audit-events one included.
    throw response.StatusCode switch
    {
      HttpStatusCode.Forbidden => new OrganisationAccessDeniedException(organisationId),
      HttpStatusCode.NotFound => new EntityNotFoundException("Contact"),
      HttpStatusCode.Conflict => CreateConflictException(body),
      _ => new HttpRequestException(
        $"Jalsavo API returned {(int)response.StatusCode} {response.ReasonPhrase}.")
    };
  }

  /// <summary>
  /// Reads the 409 body, e.g. {"expectedRevision":3,"currentRevision":5} gives ExpectedRevision 3
  /// and CurrentRevision 5.
  /// </summary>
  private static ConcurrencyConflictException CreateConflictException(string responseBody)
  {
    try
    {
      using var document = JsonDocument.Parse(responseBody);
      var root = document.RootElement;

      // Both properties must be present; if either is missing, control falls through to the zero
      // fallback.
      if (root.TryGetProperty("expectedRevision", out var expected) &&
          root.TryGetProperty("currentRevision", out var current))
      {
        return new ConcurrencyConflictException(expected.GetInt32(), current.GetInt32());
      }
    }
    catch (JsonException)
    {
      // Unreadable conflict payload; fall back to zero revisions below.
    }

    // Reached when the body is not valid JSON or lacks a property, so 0 and 0 stand for unknown
    // revisions.
    return new ConcurrencyConflictException(0, 0);
  }

  /// <summary>
  /// Copies the response field by field; only the contact mapping accepts and rejects null.
  /// </summary>
  private static ContactRecord ToRecord(ContactResponse? contact) =>
    contact is null
      ? throw new InvalidOperationException("The Jalsavo API returned an empty contact response.")
      : new ContactRecord(
        contact.ContactId,
        contact.OrganisationId,
        contact.DisplayName,
        contact.Email,
        contact.Revision,
        contact.CreatedAtUtc,
        contact.UpdatedAtUtc);

  private static AuditEventRecord ToRecord(AuditEventResponse auditEvent) =>
    new(
      auditEvent.AuditEventId,
      auditEvent.OrganisationId,
      auditEvent.ActorUserId,
      auditEvent.Action,
      auditEvent.EntityType,
      auditEvent.EntityId,
      auditEvent.EntityRevision,
      auditEvent.OccurredAtUtc);
}
