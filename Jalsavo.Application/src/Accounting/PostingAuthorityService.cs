/*
 * Decides which posting operations a user may perform in an organisation, based on an operating
 * mode and a role. The service first confirms organisation membership through the store, then
 * reads or saves the actor's authority state there. Updates also require that the actor's current
 * role allows managing the company file. PostingAuthorityStateRecord.Create turns a mode and role
 * into a fixed list of capabilities, each with a reason. EnsureOperationAllowedAsync looks up one
 * operation in that list and throws when it is unavailable.
 */
using System.Linq;
using Jalsavo.Application.Common;
using Jalsavo.Application.Persistence;
using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Security;
using Jalsavo.Domain.Identity;

namespace Jalsavo.Application.Accounting;

/// <summary>
/// Every read and write goes through the injected store, and the service keeps no state of its own.
/// </summary>
public sealed class PostingAuthorityService(IJalsavoStore store)
{
    public async Task<PostingAuthorityStateRecord> GetAuthorityStateAsync(Guid organisationIdValue, Guid actorUserIdValue, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(organisationIdValue);
        var actorUserId = UserId.From(actorUserIdValue);
        // Membership is checked before the state is read, so a non-member gets
        // OrganisationAccessDeniedException and never sees any state.
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        return await store.GetPostingAuthorityStateAsync(organisationId, actorUserId, cancellationToken);
    }

    public async Task<PostingAuthorityStateRecord> UpdateAuthorityStateAsync(UpdatePostingAuthorityCommand command, CancellationToken cancellationToken = default)
    {
        var organisationId = OrganisationId.From(command.OrganisationId);
        var actorUserId = UserId.From(command.ActorUserId);
        await EnsureActorCanAccessAsync(organisationId, actorUserId, cancellationToken);
        // The permission check uses the actor's current role as returned by the store, not the
        // role in the command, so the requested role never counts toward the check. If the stored
        // role string does not parse, ParseRole throws ArgumentException.
        var current = await store.GetPostingAuthorityStateAsync(organisationId, actorUserId, cancellationToken);
        var actorPermissions = UserPermissionSet.ForRole(ParseRole(current.Role));
        if (!actorPermissions.CanManageCompanyFile)
        {
            throw new AccountingAuthorityDeniedException(
                $"Posting authority settings are blocked by permissions. Required permission: CanManageCompanyFile. Current role: {current.Role}.");
        }

        // The mode and role strings are parsed only after the permission check passes, so a
        // non-manager sending invalid values gets the authority denial rather than
        // ArgumentException. The values are saved against the actor's own user id, because the
        // command carries no separate target user.
        return await store.SavePostingAuthorityStateAsync(
            organisationId,
            actorUserId,
            ParseOperatingMode(command.OperatingMode),
            ParseRole(command.Role),
            cancellationToken);
    }

    /// <summary>
    /// Unlike the other entry points, this method does no membership check. An operation missing
    /// from the capability list still throws, because CapabilityFor returns an unavailable record
    /// in that case. The exception message is the capability's Reason text.
    /// </summary>
    public async Task EnsureOperationAllowedAsync(OrganisationId organisationId, UserId actorUserId, PostingAuthorityOperation operation, CancellationToken cancellationToken = default)
    {
        var state = await store.GetPostingAuthorityStateAsync(organisationId, actorUserId, cancellationToken);
        var capability = state.CapabilityFor(operation);
        if (!capability.IsAvailable)
        {
            throw new AccountingAuthorityDeniedException(capability.Reason);
        }
    }

    private async Task EnsureActorCanAccessAsync(OrganisationId organisationId, UserId actorUserId, CancellationToken cancellationToken)
    {
        var membership = await store.IsOrganisationMemberAsync(organisationId, actorUserId, cancellationToken);
        if (!membership)
        {
            throw new OrganisationAccessDeniedException(organisationId.Value);
        }
    }

    /// <summary>
    /// Parsing ignores case, so "localsingleuser" is accepted. Any other unmatched text throws
    /// ArgumentException naming the parameter "value".
    /// </summary>
    private static JalsavoOperatingMode ParseOperatingMode(string value) =>
        Enum.TryParse<JalsavoOperatingMode>(value, ignoreCase: true, out var mode)
            ? mode
            : throw new ArgumentException("Operating mode must be LocalSingleUser, TeamServerConnected, or TeamServerOfflineCache.", nameof(value));

    private static JalsavoUserRole ParseRole(string value) =>
        Enum.TryParse<JalsavoUserRole>(value, ignoreCase: true, out var role)
            ? role
            : throw new ArgumentException("Role must be Owner, Admin, Accountant, Bookkeeper, ReadOnly, or Auditor.", nameof(value));
}

/// <summary>
/// Mode and role arrive as strings and are only validated inside UpdateAuthorityStateAsync.
/// </summary>
public sealed record UpdatePostingAuthorityCommand(
    Guid OrganisationId,
    Guid ActorUserId,
    string OperatingMode,
    string Role);

/// <summary>
/// IsServerAuthoritative is true only when the mode is TeamServerConnected. Capabilities holds one
/// entry per operation, in the order BuildCapabilities yields them.
/// </summary>
public sealed record PostingAuthorityStateRecord(
    Guid OrganisationId,
    Guid UserId,
    string OperatingMode,
    string Role,
    bool IsServerAuthoritative,
    string AuthorityBoundary,
    IReadOnlyList<PostingAuthorityCapabilityRecord> Capabilities,
    DateTime EvaluatedAtUtc)
{
    /// <summary>
    /// Each capability is mapped to its own response, and the results are collected into an array.
    /// </summary>
    public PostingAuthorityStateResponse ToResponse() =>
        new()
        {
            OrganisationId = OrganisationId,
            UserId = UserId,
            OperatingMode = OperatingMode,
            Role = Role,
            IsServerAuthoritative = IsServerAuthoritative,
            AuthorityBoundary = AuthorityBoundary,
            EvaluatedAtUtc = EvaluatedAtUtc,
            Capabilities = Capabilities.Select(capability => capability.ToResponse()).ToArray(),
        };

    /// <summary>
    /// Matching compares the enum's name with the stored Operation string, and the first match
    /// wins. An absent operation yields an unavailable record instead of null, which keeps callers
    /// free of null checks.
    /// </summary>
    public PostingAuthorityCapabilityRecord CapabilityFor(PostingAuthorityOperation operation)
    {
        var operationName = operation.ToString();
        return Capabilities.FirstOrDefault(capability => capability.Operation == operationName)
            ?? PostingAuthorityCapabilityRecord.Unavailable(operationName, "Unknown posting authority operation.", "Application boundary", "Supported Jalsavo posting operation");
    }

    /// <summary>
    /// The mode is kept as a string in the record. The capability iterator is expanded once by the
    /// spread, so the list is not rebuilt on each enumeration. For example, TeamServerOfflineCache
    /// with a role that has every permission gives CreateDraft and EditDraft as available, and the
    /// other eight operations as unavailable under "Team mode".
    /// </summary>
    public static PostingAuthorityStateRecord Create(
        OrganisationId organisationId,
        UserId userId,
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        DateTime evaluatedAtUtc)
    {
        var permissions = UserPermissionSet.ForRole(role);
        var boundary = BuildAuthorityBoundary(operatingMode);
        return new PostingAuthorityStateRecord(
            organisationId.Value,
            userId.Value,
            operatingMode.ToString(),
            role.ToString(),
            operatingMode == JalsavoOperatingMode.TeamServerConnected,
            boundary,
            [.. BuildCapabilities(operatingMode, role, permissions)],
            evaluatedAtUtc);
    }

    /// <summary>
    /// Ten operations are always yielded, in this fixed order. Only CreateDraft and EditDraft stay
    /// open in offline cache mode. CreateCreditNote needs both draft creation and posting
    /// permission, and its label names both.
    /// </summary>
    private static IEnumerable<PostingAuthorityCapabilityRecord> BuildCapabilities(
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        UserPermissionSet permissions)
    {
        yield return BuildCapability(PostingAuthorityOperation.CreateDraft, operatingMode, role, permissions.CanCreateInvoiceDraft, "CanCreateInvoiceDraft", "Create local draft overlays");
        yield return BuildCapability(PostingAuthorityOperation.EditDraft, operatingMode, role, permissions.CanEditInvoiceDraft, "CanEditInvoiceDraft", "Edit local draft overlays");
        yield return BuildCapability(PostingAuthorityOperation.AllocateDocumentNumber, operatingMode, role, permissions.CanPostInvoice, "CanPostInvoice", "Allocate Jalsavo-owned document numbers", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.PostDraft, operatingMode, role, permissions.CanPostInvoice, "CanPostInvoice", "Post balanced ledger entries", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.ReverseLedgerEntry, operatingMode, role, permissions.CanVoidInvoice, "CanVoidInvoice", "Reverse posted ledger entries", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.RecordPayment, operatingMode, role, permissions.CanRecordPayment, "CanRecordPayment", "Record payment allocations", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.VoidDocument, operatingMode, role, permissions.CanVoidInvoice, "CanVoidInvoice", "Void posted documents through reversal", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.CreateCreditNote, operatingMode, role, permissions.CanCreateInvoiceDraft && permissions.CanPostInvoice, "CanCreateInvoiceDraft + CanPostInvoice", "Create credit-note corrections", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.WriteOffBalance, operatingMode, role, permissions.CanPostInvoice, "CanPostInvoice", "Write off posted document balances", blockInOfflineCache: true);
        yield return BuildCapability(PostingAuthorityOperation.UpdateCutoverState, operatingMode, role, permissions.CanPostInvoice, "CanPostInvoice", "Update posting cutover and opening-balance authority", blockInOfflineCache: true);
    }

    /// <summary>
    /// Checks run in a fixed order: permission first, then the offline cache block, then
    /// availability.
    /// </summary>
    private static PostingAuthorityCapabilityRecord BuildCapability(
        PostingAuthorityOperation operation,
        JalsavoOperatingMode operatingMode,
        JalsavoUserRole role,
        bool permissionAllowed,
        string requiredPermission,
        string domainCapability,
        bool blockInOfflineCache = false)
    {
        var operationName = operation.ToString();
        // Because permission is checked first, a denied operation in offline cache mode reports
        // "Permissions" with the permission name, not the server-connection reason.
        if (!permissionAllowed)
        {
            return PostingAuthorityCapabilityRecord.Unavailable(
                operationName,
                $"{operationName} is blocked by permissions. Required permission: {requiredPermission}. Current role: {role}.",
                "Permissions",
                requiredPermission);
        }

        // This branch applies only when both conditions hold. LocalSingleUser and
        // TeamServerConnected never reach it.
        if (blockInOfflineCache && operatingMode == JalsavoOperatingMode.TeamServerOfflineCache)
        {
            return PostingAuthorityCapabilityRecord.Unavailable(
                operationName,
                $"{operationName} requires server connection. Team offline cache may prepare drafts only and cannot allocate numbers, post, settle, or correct accounting truth locally.",
                "Team mode",
                "Jalsavo Server authority");
        }

        // The wording depends only on whether the mode is TeamServerConnected. Every other mode
        // that gets this far, including offline cache for the two draft operations, gets the
        // local-authority text and the "Local authority" label.
        return PostingAuthorityCapabilityRecord.Available(
            operationName,
            operatingMode == JalsavoOperatingMode.TeamServerConnected
                ? $"{operationName} is available through the Jalsavo Server/API authority boundary."
                : $"{operationName} is available in local Jalsavo authority.",
            operatingMode == JalsavoOperatingMode.TeamServerConnected ? "Team server" : "Local authority",
            domainCapability);
    }

    /// <summary>
    /// An enum value outside the three named modes falls through to the generic text rather than
    /// throwing.
    /// </summary>
    private static string BuildAuthorityBoundary(JalsavoOperatingMode operatingMode) =>
        operatingMode switch
        {
            JalsavoOperatingMode.LocalSingleUser => "Local SQLite owns draft persistence, numbering, posting, settlement, correction, and audit for this company file.",
            JalsavoOperatingMode.TeamServerConnected => "Jalsavo Server/API owns numbering, posting, settlement, correction, permissions, sync ownership, and audit.",
            JalsavoOperatingMode.TeamServerOfflineCache => "Offline cache is read/draft-only for shared company data; posting, numbering, settlement, correction, sync, and permission mutations require reconnecting to the team server.",
            _ => "Unknown authority boundary.",
        };
}

/// <summary>
/// RequiredMilestone holds the label set by BuildCapability, such as "Permissions", "Team mode",
/// "Team server" or "Local authority". RequiredDomainCapability holds the permission name when the
/// operation is denied by permissions, or otherwise the domain description.
/// </summary>
public sealed record PostingAuthorityCapabilityRecord(
    string Operation,
    bool IsAvailable,
    string Reason,
    string RequiredMilestone,
    string RequiredDomainCapability)
{
    public PostingAuthorityCapabilityResponse ToResponse() =>
        new()
        {
            Operation = Operation,
            IsAvailable = IsAvailable,
            Reason = Reason,
            RequiredMilestone = RequiredMilestone,
            RequiredDomainCapability = RequiredDomainCapability,
        };

    /// <summary>
    /// This factory and Unavailable differ only in the IsAvailable flag they pass to the
    /// constructor.
    /// </summary>
    public static PostingAuthorityCapabilityRecord Available(string operation, string reason, string requiredMilestone, string requiredDomainCapability) =>
        new(operation, true, reason, requiredMilestone, requiredDomainCapability);

    public static PostingAuthorityCapabilityRecord Unavailable(string operation, string reason, string requiredMilestone, string requiredDomainCapability) =>
        new(operation, false, reason, requiredMilestone, requiredDomainCapability);
}
