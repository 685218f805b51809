namespace Jalsavo.Contracts.Accounting;

/// <summary>
/// Read model for an immutable posted entry (no lines mutation API).
/// </summary>
public sealed record PostedLedgerEntryResponse
{
    /// <summary>
    /// Required members must be set in every initializer or it won't compile.
    /// </summary>
    public required Guid LedgerEntryId { get; init; }

    public required Guid OrganisationId { get; init; }

    public Guid? SourceDraftId { get; init; }

    public Guid? ReversesLedgerEntryId { get; init; }

    public required int JournalNumber { get; init; }

    public required DateTime PostedAtUtc { get; init; }

    public required string SourceType { get; init; }

    public string? Reference { get; init; }

    public required bool IsBalanced { get; init; }

    /// <summary>
    /// Defaults to an empty list, so an entry created without lines never holds null here. Record
    /// equality compares this list by reference, not by its lines.
    /// </summary>
    public IReadOnlyList<PostedLedgerEntryLineResponse> Lines { get; init; } = [];
}

/// <summary>
/// Single posted line row with debit and credit amounts.
/// </summary>
public sealed record PostedLedgerEntryLineResponse
{
    public required string AccountCode { get; init; }

    public required string AccountName { get; init; }

    public required string Description { get; init; }

    public required decimal Amount { get; init; }

    public required decimal Debit { get; init; }

    public required decimal Credit { get; init; }
}
