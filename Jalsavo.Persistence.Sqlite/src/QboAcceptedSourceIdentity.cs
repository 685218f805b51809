namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// Accepted source identity.
/// </summary>
public sealed record QboAcceptedSourceIdentity(
    int GardeVoCompanyId,
    string RealmId);
