using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Organisations;

/// <summary>
/// Organisation/company file.
/// </summary>
public sealed record Organisation(
    OrganisationId Id,
    string Name);
