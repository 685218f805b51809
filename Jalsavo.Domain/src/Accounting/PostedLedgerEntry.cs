using Jalsavo.Domain.Identity;

namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Represents a posted ledger entry object used within Jalsavo.
/// </summary>
public sealed class PostedLedgerEntry
{
    private readonly List<PostedLedgerEntryLine> _lines;

    /// <summary>
    /// Every factory, Rehydrate included, goes through this constructor, so stored data that fails
    /// normalization or balance throws on load too.
    /// </summary>
    private PostedLedgerEntry(
        PostedLedgerEntryId id,
        OrganisationId organisationId,
        DraftAccountingDocumentId? sourceDraftId,
        PostedLedgerEntryId? reversesLedgerEntryId,
        int journalNumber,
        DateTime postedAtUtc,
        string sourceType,
        string? reference,
        IEnumerable<PostedLedgerEntryLine> lines)
    {
        Id = id;
        OrganisationId = organisationId;
        SourceDraftId = sourceDraftId;
        // Set only by CreateReversal and Rehydrate; Create and CreateSystemEntry always pass null.
        ReversesLedgerEntryId = reversesLedgerEntryId;
        JournalNumber = journalNumber;
        PostedAtUtc = postedAtUtc;
        // CreateReversal passes the original SourceType with "Reversal" appended, and it is
        // trimmed here like any other.
        SourceType = NormalizeRequired(sourceType, "Source type is required.");
        // A blank or whitespace reference is stored as null, never as an empty string.
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        _lines = NormalizeLines(lines);
    }

    /// <summary>
    /// Gets the identifier value.
    /// </summary>
    public PostedLedgerEntryId Id { get; }

    /// <summary>
    /// Gets the organisation identifier value.
    /// </summary>
    public OrganisationId OrganisationId { get; }

    /// <summary>
    /// Gets the source draft identifier value.
    /// </summary>
    public DraftAccountingDocumentId? SourceDraftId { get; }

    /// <summary>
    /// Gets the reversed ledger entry identifier value.
    /// </summary>
    public PostedLedgerEntryId? ReversesLedgerEntryId { get; }

    /// <summary>
    /// Gets the journal number value.
    /// </summary>
    public int JournalNumber { get; }

    /// <summary>
    /// Gets the posted at UTC value.
    /// </summary>
    public DateTime PostedAtUtc { get; }

    /// <summary>
    /// Gets the source type value.
    /// </summary>
    public string SourceType { get; }

    /// <summary>
    /// Gets the reference value.
    /// </summary>
    public string? Reference { get; }

    /// <summary>
    /// Gets the lines value.
    /// </summary>
    public IReadOnlyList<PostedLedgerEntryLine> Lines => _lines;

    /// <summary>
    /// Gets the net amount value.
    /// </summary>
    public decimal NetAmount => decimal.Round(_lines.Sum(line => line.Amount), 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Gets the is balanced value.
    /// </summary>
    public bool IsBalanced => NetAmount == 0m;

    /// <summary>
    /// Creates the requested jalsavo value.
    /// </summary>
    /// <param name="organisationId">The organisation Id.</param>
    /// <param name="sourceDraftId">The source Draft Id.</param>
    /// <param name="journalNumber">The journal Number.</param>
    /// <param name="postedAtUtc">The posted At Utc.</param>
    /// <param name="sourceType">The source Type.</param>
    /// <param name="reference">The reference.</param>
    /// <param name="lines">The lines.</param>
    /// <returns>The create result.</returns>
    public static PostedLedgerEntry Create(
        OrganisationId organisationId,
        DraftAccountingDocumentId sourceDraftId,
        int journalNumber,
        DateTime postedAtUtc,
        string sourceType,
        string? reference,
        IEnumerable<PostedLedgerEntryLine> lines) =>
        new(
            PostedLedgerEntryId.New(),
            organisationId,
            sourceDraftId,
            null,
            journalNumber,
            postedAtUtc,
            sourceType,
            reference,
            lines);

    /// <summary>
    /// Creates the requested jalsavo value.
    /// </summary>
    /// <param name="organisationId">The organisation Id.</param>
    /// <param name="journalNumber">The journal Number.</param>
    /// <param name="postedAtUtc">The posted At Utc.</param>
    /// <param name="sourceType">The source Type.</param>
    /// <param name="reference">The reference.</param>
    /// <param name="lines">The lines.</param>
    /// <returns>The create result.</returns>
    public static PostedLedgerEntry CreateSystemEntry(
        OrganisationId organisationId,
        int journalNumber,
        DateTime postedAtUtc,
        string sourceType,
        string? reference,
        IEnumerable<PostedLedgerEntryLine> lines) =>
        new(
            PostedLedgerEntryId.New(),
            organisationId,
            null,
            null,
            journalNumber,
            postedAtUtc,
            sourceType,
            reference,
            lines);

    /// <summary>
    /// Creates the requested reversal value.
    /// </summary>
    /// <param name="original">The original.</param>
    /// <param name="journalNumber">The journal Number.</param>
    /// <param name="postedAtUtc">The posted At Utc.</param>
    /// <param name="reference">The reference.</param>
    /// <returns>The create reversal result.</returns>
    public static PostedLedgerEntry CreateReversal(
        PostedLedgerEntry original,
        int journalNumber,
        DateTime postedAtUtc,
        string reference) =>
        new(
            PostedLedgerEntryId.New(),
            original.OrganisationId,
            null,
            original.Id,
            journalNumber,
            postedAtUtc,
            original.SourceType + "Reversal",
            reference,
            original.Lines.Select(line => new PostedLedgerEntryLine(
                line.AccountCode,
                line.AccountName,
                "Reversal: " + line.Description,
                -line.Amount)));

    /// <summary>
    /// Rehydrates the requested jalsavo value.
    /// </summary>
    /// <param name="id">The identifier.</param>
    /// <param name="organisationId">The organisation Id.</param>
    /// <param name="sourceDraftId">The source Draft Id.</param>
    /// <param name="reversesLedgerEntryId">The reverses Ledger Entry Id.</param>
    /// <param name="journalNumber">The journal Number.</param>
    /// <param name="postedAtUtc">The posted At Utc.</param>
    /// <param name="sourceType">The source Type.</param>
    /// <param name="reference">The reference.</param>
    /// <param name="lines">The lines.</param>
    /// <returns>The rehydrate result.</returns>
    public static PostedLedgerEntry Rehydrate(
        PostedLedgerEntryId id,
        OrganisationId organisationId,
        DraftAccountingDocumentId? sourceDraftId,
        PostedLedgerEntryId? reversesLedgerEntryId,
        int journalNumber,
        DateTime postedAtUtc,
        string sourceType,
        string? reference,
        IEnumerable<PostedLedgerEntryLine> lines) =>
        new(
            id,
            organisationId,
            sourceDraftId,
            reversesLedgerEntryId,
            journalNumber,
            postedAtUtc,
            sourceType,
            reference,
            lines);

    /// <summary>
    /// Builds new line records rather than keeping the caller's, and enumerates the input once
    /// through ToList. Amounts are rounded to 4 places first, e.g. 10.00005 becomes 10.0001.
    /// </summary>
    private static List<PostedLedgerEntryLine> NormalizeLines(IEnumerable<PostedLedgerEntryLine> lines)
    {
        // Account code and name must be non-blank and are trimmed; a blank description becomes an
        // empty string rather than throwing.
        var normalizedLines = lines.Select(line => new PostedLedgerEntryLine(
            NormalizeRequired(line.AccountCode, "Ledger account code is required."),
            NormalizeRequired(line.AccountName, "Ledger account name is required."),
            string.IsNullOrWhiteSpace(line.Description) ? string.Empty : line.Description.Trim(),
            decimal.Round(line.Amount, 4, MidpointRounding.AwayFromZero)))
            .ToList();

        // Checked after materializing so an empty sequence fails here instead of passing the
        // balance check with a zero net.
        if (normalizedLines.Count == 0)
        {
            throw new ArgumentException("At least one ledger line is required.", nameof(lines));
        }

        // Sums the already rounded amounts: 100 + -60 + -40 nets to 0 and passes; 100 + -99.9999
        // nets to 0.0001 and throws.
        var net = decimal.Round(normalizedLines.Sum(line => line.Amount), 4, MidpointRounding.AwayFromZero);
        if (net != 0m)
        {
            throw new ArgumentException("Posted ledger entries must balance to zero.", nameof(lines));
        }

        return normalizedLines;
    }

    /// <summary>
    /// Null, empty or whitespace throws with the given message but no parameter name; otherwise the
    /// trimmed value is returned.
    /// </summary>
    private static string NormalizeRequired(string value, string message)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(message);
        }

        return value.Trim();
    }
}
