/*
 * Request record carrying a required operating mode and role, both as plain strings.
 */
namespace Jalsavo.Contracts.Accounting;

public sealed record UpdatePostingAuthorityRequest
{
    public required string OperatingMode { get; init; }

    public required string Role { get; init; }
}
