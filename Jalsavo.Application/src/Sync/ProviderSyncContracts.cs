/*
 * Enumerations for provider sync: a record's sync stage, who owns the record, what a publishing
 * operation does, and the remote mapping state.
 */
namespace Jalsavo.Application.Sync;

public enum ProviderRecordSyncStage
{
    Local,
    Publishing,
    AwaitingConfirmation,
    Synced,
    FailedOrConflict
}

public enum ProviderRecordAuthority
{
    ProviderOwned,
    JalsavoOwned,
    Converted
}

public enum ProviderPublishingOperationKind
{
    CreateContact,
    CreateSalesInvoice,
    UpdateProviderRecord
}

public enum RemoteMappingState
{
    Unmapped,
    AwaitingConfirmation,
    Confirmed,
    RemoteProjectionChanged
}
