/*
 * Picks one current operation per target, where a target is a binding plus entity type plus local
 * entity id, with both strings matched ignoring case. The highest local revision wins, and ties go
 * to the later creation, then the later update, then the larger operation id.
 */
namespace Jalsavo.Application.Sync;

public static class ProviderPublishingOperationSupersession
{
    /// <summary>
    /// Targets come out in the order they first appear, and an empty input gives an empty array.
    /// Example: revisions 3 and 5 of one entity keep 5, and two revision-5 records created together
    /// keep the one updated later.
    /// </summary>
    public static IReadOnlyList<ProviderOutboundOperationRecord> Current(
        IEnumerable<ProviderOutboundOperationRecord> operations)
        => operations
            .GroupBy(
                operation => new OperationIdentity(
                    operation.BindingId,
                    operation.EntityType,
                    operation.LocalEntityId),
                OperationIdentityComparer.Instance)
            .Select(group => group
                .OrderByDescending(operation => operation.LocalRevision)
                .ThenByDescending(operation => operation.CreatedAtUtc)
                .ThenByDescending(operation => operation.UpdatedAtUtc)
                .ThenByDescending(operation => operation.OperationId)
                .First())
            .ToArray();

    private sealed record OperationIdentity(
        Guid BindingId,
        string EntityType,
        string LocalEntityId);

    private sealed class OperationIdentityComparer
        : IEqualityComparer<OperationIdentity>
    {
        public static OperationIdentityComparer Instance { get; } = new();

        public bool Equals(OperationIdentity? x, OperationIdentity? y)
            => ReferenceEquals(x, y) ||
                (x is not null &&
                y is not null &&
                x.BindingId == y.BindingId &&
                string.Equals(x.EntityType, y.EntityType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.LocalEntityId, y.LocalEntityId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Hashes the strings with the same case-insensitive comparer that Equals uses, so "Order"
        /// and "ORDER" fall in the same bucket, as equality requires.
        /// </summary>
        public int GetHashCode(OperationIdentity value)
            => HashCode.Combine(
                value.BindingId,
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.EntityType),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.LocalEntityId));
    }
}
