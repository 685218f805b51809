/*
 * Request and response shapes for contacts. Creating a contact needs only a display name and an
 * optional email. Updating also sends ExpectedRevision, and responses carry Revision, so a client
 * can send back the revision it last read.
 */
namespace Jalsavo.Contracts.Contacts;

public sealed record ContactResponse
{
    public required Guid ContactId { get; init; }

    public required Guid OrganisationId { get; init; }

    public required string DisplayName { get; init; }

    public string? Email { get; init; }

    public required int Revision { get; init; }

    public required DateTime CreatedAtUtc { get; init; }

    public required DateTime UpdatedAtUtc { get; init; }
}

public sealed record CreateContactRequest
{
    public required string DisplayName { get; init; }

    public string? Email { get; init; }
}

public sealed record UpdateContactRequest
{
    public required int ExpectedRevision { get; init; }

    public required string DisplayName { get; init; }

    public string? Email { get; init; }
}
