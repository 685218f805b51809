/*
 * Loads one entity's snapshots, identified by company, source system, type and id.
 */
namespace Jalsavo.Application.Temporal;

public interface ITemporalSnapshotStore
{
    IReadOnlyList<TemporalEntitySnapshot> LoadEntitySnapshots(string companyId, string sourceSystem, string entityType, string entityId);
}
