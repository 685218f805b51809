/*
 * Brings a local SQLite company file up to the schema this class expects, each time RunMigrations
 * is called on an open connection. One batch creates the base tables and indexes behind
 * if-not-exists guards and records version 1. Later steps add columns to tables that already
 * existed without them, backfill company settings and source details, create the provider outbound
 * tables, and record versions 2 through 17. Each step can be rerun: creation is guarded, backfills
 * only fill blank values, and version inserts are ignored on conflict. The run ends by reading the
 * highest recorded version and throwing if it is below CurrentSchemaVersion, so a caller does not
 * go on with a file that is too old.
 */
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;
using Jalsavo.Application.Sync;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase : ITemporalSnapshotStore, IAcceptedProviderEvidenceLookup, IDocumentTimelineEvidenceStore, IProviderPublishingStore, IProviderPublishingCandidateSource
{
    /// <summary>
    /// The connection must be open before the call, because every ExecuteNonQuery below needs an
    /// open connection; the method leaves it open and creates and disposes its own commands. Steps
    /// run in source order and none is wrapped in a transaction in this method. A failure partway
    /// therefore leaves earlier steps applied. Because each step is guarded or conditional, calling
    /// the method again picks up where it stopped without duplicating tables, rows or version
    /// entries.
    /// </summary>
    private static void RunMigrations(SqliteConnection connection)
    {
        // One command carries the whole base schema: Microsoft.Data.Sqlite runs each
        // semicolon-separated statement in CommandText in turn, so the tables, the indexes and the
        // version-1 row are all applied by one ExecuteNonQuery. Money columns in the accounting,
        // posting, payment and settlement tables are declared text, so amounts are kept as the
        // strings written and SQLite applies no floating-point rounding to them; LocalDraftOverlay
        // is the exception, with real totals.
        using var migrate = connection.CreateCommand();
        // The schema enforces these rules. CompanyFile's check on CompanyFileId = 1 allows at most
        // one company row per file. ImportBatch and DatapackImport reject a second load with the
        // same checksum. Each overlay revision table allows one row per overlay and revision
        // number. EntitySnapshot stores a given payload hash for the same company, source, entity
        // type and entity only once. PostedDocument allows one posted document per source draft.
        // PostedLedgerEntry keeps journal numbers unique per organisation and can point at the
        // entry it reverses. SQLite enforces the references and on delete cascade clauses only
        // when foreign-key enforcement is on for the connection.
        migrate.CommandText = """
            create table if not exists SchemaMigration (
                Version integer primary key,
                AppliedAtUtc text not null
            );

            create table if not exists CompanyFile (
                CompanyFileId integer primary key check (CompanyFileId = 1),
                CompanyGuid text null,
                CompanySlug text not null unique,
                CompanyName text not null,
                DatabasePath text not null,
                CountryRegion text null,
                BaseCurrency text null,
                FinancialYearStartMonth integer null,
                TaxModeRegion text null,
                OperatingMode text null,
                LocalOwnerUserId text null,
                LocalOwnerDisplayName text null,
                LocalOwnerEmail text null,
                LocalOwnerRole text null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null,
                LastOpenedAtUtc text null,
                SourceDialect text null,
                SourceEnvironment text null,
                SourceInstanceId text null,
                SourceApiBaseUrl text null,
                CompanyLogoPath text null
            );

            create table if not exists ImportBatch (
                ImportBatchId text primary key,
                SourceFileName text not null,
                SourceChecksumSha256 text not null unique,
                RawXml text not null,
                ImportedAtUtc text not null
            );

            create table if not exists SourceSnapshot (
                SourceSnapshotId text primary key,
                ImportBatchId text not null references ImportBatch(ImportBatchId),
                SourceChecksumSha256 text not null,
                CreatedAtUtc text not null
            );

            create table if not exists SourceRecord (
                SourceRecordId text primary key,
                ImportBatchId text not null references ImportBatch(ImportBatchId),
                SectionName text not null,
                RecordElementName text not null,
                SourceKey text not null,
                GardeVoId integer null,
                XeroId text null,
                RawXml text not null,
                RawChecksumSha256 text not null,
                CreatedAtUtc text not null,
                unique(SourceKey, RawChecksumSha256)
            );

            create table if not exists LocalInvoiceOverlay (
                OverlayId text primary key,
                OrganisationId text not null,
                SourceInvoiceId text not null,
                OverlayType text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                Revision integer not null,
                Status text not null,
                PayloadJson text not null
            );

            create table if not exists LocalInvoiceOverlayRevision (
                OverlayRevisionId text primary key,
                OverlayId text not null references LocalInvoiceOverlay(OverlayId),
                Revision integer not null,
                PayloadJson text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                unique(OverlayId, Revision)
            );

            create table if not exists LocalContactOverlay (
                OverlayId text primary key,
                OrganisationId text not null,
                SourceContactId text not null,
                OverlayType text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                Revision integer not null,
                Status text not null,
                PayloadJson text not null
            );

            create table if not exists LocalContactOverlayRevision (
                OverlayRevisionId text primary key,
                OverlayId text not null references LocalContactOverlay(OverlayId),
                Revision integer not null,
                PayloadJson text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                unique(OverlayId, Revision)
            );

            create table if not exists LocalItemOverlay (
                OverlayId text primary key,
                OrganisationId text not null,
                SourceItemId text not null,
                OverlayType text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                Revision integer not null,
                Status text not null,
                PayloadJson text not null
            );

            create table if not exists LocalItemOverlayRevision (
                OverlayRevisionId text primary key,
                OverlayId text not null references LocalItemOverlay(OverlayId),
                Revision integer not null,
                PayloadJson text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                unique(OverlayId, Revision)
            );

            create table if not exists LocalPayrollEmployeeOverlay (
                OverlayId text primary key,
                OrganisationId text not null,
                SourceEmployeeId text not null,
                OverlayType text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                Revision integer not null,
                Status text not null,
                PayloadJson text not null
            );

            create table if not exists LocalPayrollEmployeeOverlayRevision (
                OverlayRevisionId text primary key,
                OverlayId text not null references LocalPayrollEmployeeOverlay(OverlayId),
                Revision integer not null,
                PayloadJson text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                unique(OverlayId, Revision)
            );

            create table if not exists LocalOperationalOverlay (
                OverlayId text primary key,
                OrganisationId text not null,
                EntityType text not null,
                SourceEntityId text not null,
                LocalEntityId text not null,
                OverlayType text not null,
                CreatedAtUtc text not null,
                CreatedBy text not null,
                UpdatedAtUtc text not null,
                UpdatedBy text not null,
                Revision integer not null,
                Status text not null,
                ValidationState text not null,
                ConflictState text not null,
                RemoteSyncState text not null,
                SourceSnapshotId text not null,
                SourceSystem text not null,
                SourceEntityType text not null,
                SourceEntityVersion text not null,
                PayloadJson text not null
            );

            create index if not exists IX_LocalOperationalOverlay_OrgEntitySource
                on LocalOperationalOverlay(OrganisationId, EntityType, SourceEntityId);

            create table if not exists LocalOperationalOverlayRevision (
                OverlayRevisionId text primary key,
                OverlayId text not null references LocalOperationalOverlay(OverlayId),
                Revision integer not null,
                PayloadJson text not null,
                ChangedAtUtc text not null,
                ChangedBy text not null,
                ChangeReason text not null,
                ValidationSummary text not null,
                SourceSnapshotId text not null,
                unique(OverlayId, Revision)
            );

            create table if not exists LocalPayrollAuditEvent (
                AuditEventId text primary key,
                OrganisationId text not null,
                SourceEmployeeId text not null,
                EventType text not null,
                FieldName text not null,
                PayloadJson text not null,
                OccurredAtUtc text not null,
                ActorUserId text not null
            );

            create table if not exists LocalActivityEvent (
                ActivityEventId text primary key,
                OrganisationId text not null,
                SourceInvoiceId text not null,
                Category text not null,
                Description text not null,
                Layer text not null,
                OccurredAtUtc text not null
            );

            create table if not exists LocalAttachmentMetadata (
                AttachmentId text primary key,
                OrganisationId text not null,
                EntityType text not null,
                EntityId text not null,
                FileName text not null,
                ContentType text not null,
                SizeBytes integer not null,
                ChecksumSha256 text not null,
                StoragePath text not null,
                SyncStatus text not null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists SyncMapping (
                SyncMappingId text primary key,
                OrganisationId text not null,
                LocalEntityType text not null,
                LocalEntityId text not null,
                RemoteSystem text not null,
                RemoteEntityId text not null,
                Status text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists SyncOutbox (
                OutboxId text primary key,
                OrganisationId text not null,
                RemoteSystem text not null,
                Operation text not null,
                PayloadJson text not null,
                Status text not null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists GardeVoEvidenceSyncState (
                LocalOrganisationId text primary key,
                AcceptedCursor text null,
                LastSuccessfulRunId text null,
                UpdatedAtUtc text not null
            );

            create table if not exists GardeVoEvidenceSyncRun (
                RunId text primary key,
                LocalOrganisationId text not null,
                AttachmentId text not null,
                Mode text not null,
                StartCursor text null,
                CandidateEndCursor text null,
                ExportJobId text null,
                DatapackImportId text null,
                Status text not null,
                ErrorCode text null,
                ErrorMessage text null,
                StartedAtUtc text not null,
                CompletedAtUtc text null
            );

            create index if not exists IX_GardeVoEvidenceSyncRun_OrganisationStarted
                on GardeVoEvidenceSyncRun(LocalOrganisationId, StartedAtUtc desc);

            create table if not exists RenderedDocument (
                RenderedDocumentId text primary key,
                OrganisationId text not null,
                SourceInvoiceId text not null,
                TemplateId text not null,
                TemplateVersion text not null,
                OutputPath text not null,
                OutputKind text not null,
                ChecksumSha256 text not null,
                RenderedAtUtc text not null
            );

            create table if not exists RenderedDocumentEvidence (
                RenderId text primary key,
                CompanyId text not null,
                DocumentId text not null,
                DocumentType text not null,
                RenderedAtUtc text not null,
                RenderPurpose text not null,
                TemplateId text not null,
                TemplateVersionId text not null,
                RenderModelHash text not null,
                OutputHash text not null,
                OutputPath text null,
                SourceSnapshotIdsUsedJson text not null,
                OverlayIdsUsedJson text not null
            );

            create table if not exists DatapackImport (
                DatapackImportId text primary key,
                PackageName text not null,
                PackagePath text not null,
                ManifestJson text not null,
                ManifestChecksumSha256 text not null unique,
                GeneratedAtUtc text null,
                ImportedAtUtc text not null,
                OrganisationJson text not null
            );

            create table if not exists DatapackSnapshot (
                DatapackSnapshotId text primary key,
                DatapackImportId text not null references DatapackImport(DatapackImportId),
                BackupLibraryId integer not null,
                BackupStartedUtc text null,
                BackupCompletedUtc text null,
                CapturedAtUtc text not null,
                BackupType text not null,
                MetadataJson text not null,
                XmlContentHash text null,
                XmlPackageHash text null,
                unique(DatapackImportId, BackupLibraryId)
            );

            create table if not exists EvidenceLandingAttestation (
                AttestationId text primary key,
                DatapackImportId text null references DatapackImport(DatapackImportId),
                SourceKind text not null,
                Status text not null,
                VerifiedAtUtc text not null,
                SnapshotCount integer not null,
                SourceRecordCount integer not null,
                FailureCode text null,
                DetailJson text not null
            );

            create table if not exists QboEvidenceRun (
                RunId text primary key,
                GardeVoCompanyId integer not null,
                RealmId text not null,
                CompletedAtUtc text not null,
                CaptureProfile text not null,
                PackageSha256 text not null,
                ManifestSha256 text not null,
                ManifestJson text not null
            );

            create table if not exists QboEvidenceWindowRun (
                DatapackImportId text not null references DatapackImport(DatapackImportId),
                RunId text not null references QboEvidenceRun(RunId),
                RunOrdinal integer not null,
                primary key (DatapackImportId, RunId),
                unique (DatapackImportId, RunOrdinal)
            );

            create table if not exists QboStreamOutcome (
                OutcomeId text primary key,
                RunId text not null references QboEvidenceRun(RunId),
                StreamName text not null,
                Status text not null,
                IsSelected integer not null,
                IsSupported integer not null,
                IsEntitled integer not null,
                RecordsCaptured integer not null,
                ReasonCode text null,
                PayloadJson text not null,
                unique (RunId, StreamName)
            );

            create table if not exists QboEvidenceWindowLanding (
                DatapackImportId text primary key references DatapackImport(DatapackImportId),
                AttachmentId text not null,
                ExportMode text not null,
                SelectionBasis text not null,
                WindowStartCursor text null,
                CandidateEndCursor text not null,
                Status text not null,
                LandedAtUtc text not null
            );

            create table if not exists QboAttachmentBlob (
                BlobCaptureId text primary key,
                RunId text not null references QboEvidenceRun(RunId),
                SourceId text not null,
                PackagePath text not null,
                ContentSha256 text not null,
                SizeBytes integer not null,
                Content blob not null,
                unique (RunId, SourceId, ContentSha256)
            );

            create table if not exists EntitySnapshot (
                SnapshotId text primary key,
                CompanyId text not null,
                EntityType text not null,
                EntityId text not null,
                SourceSystem text not null,
                SourceRecordId text not null,
                SourceUpdatedAtUtc text null,
                CapturedAtUtc text not null,
                ValidFromObservedUtc text not null,
                ValidToObservedUtc text null,
                PayloadHash text not null,
                PayloadJson text not null,
                ImportBatchId text null references ImportBatch(ImportBatchId),
                DatapackSnapshotId text null references DatapackSnapshot(DatapackSnapshotId),
                WebhookEventId text null,
                QboEvidenceRunId text null references QboEvidenceRun(RunId),
                unique(CompanyId, SourceSystem, EntityType, EntityId, PayloadHash)
            );

            create index if not exists IX_EntitySnapshot_Resolve
            on EntitySnapshot(CompanyId, SourceSystem, EntityType, EntityId, ValidFromObservedUtc, ValidToObservedUtc);

            create table if not exists ChangeEventLog (
                EventId text primary key,
                CompanyId text not null,
                SourceSystem text not null,
                TenantId text null,
                EntityType text not null,
                EntityId text not null,
                EventType text not null,
                SourceUpdatedAtUtc text null,
                CapturedAtUtc text not null,
                PayloadHash text not null,
                RawPayload text not null,
                PreviousSnapshotId text null references EntitySnapshot(SnapshotId),
                NewSnapshotId text null references EntitySnapshot(SnapshotId)
            );

            create table if not exists SnapshotRelationship (
                RelationshipId text primary key,
                CompanyId text not null,
                FromSnapshotId text not null references EntitySnapshot(SnapshotId),
                ToSnapshotId text not null references EntitySnapshot(SnapshotId),
                RelationshipType text not null,
                EffectiveAtUtc text not null
            );

            create table if not exists StreamOutcome (
                StreamOutcomeId text primary key,
                DatapackSnapshotId text not null references DatapackSnapshot(DatapackSnapshotId),
                ExternalOutcomeId integer null,
                XeroOrganisationId integer null,
                BackupLibraryId integer null,
                StreamKey text not null,
                EntityType text null,
                SourceObjectId text null,
                Status text not null,
                ReasonCode text null,
                Reason text null,
                RecordCount integer null,
                SourceUpdatedAtUtc text null,
                CapturedAtUtc text null,
                PayloadJson text not null,
                unique(DatapackSnapshotId, ExternalOutcomeId)
            );

            create table if not exists FieldCoverage (
                FieldCoverageId text primary key,
                DatapackSnapshotId text not null references DatapackSnapshot(DatapackSnapshotId),
                StreamKey text not null,
                EntityType text null,
                FieldPath text not null,
                IsPersisted integer not null,
                StorageLocation text null,
                Reason text null,
                Impact text null,
                CapturedAtUtc text null,
                PayloadJson text not null,
                unique(DatapackSnapshotId, StreamKey, FieldPath)
            );

            create table if not exists SupplementalHistory (
                SupplementalHistoryId text primary key,
                DatapackSnapshotId text not null references DatapackSnapshot(DatapackSnapshotId),
                StreamKey text not null,
                EntityType text not null,
                SourceObjectId text null,
                SourceHistoryId text null,
                Reference text null,
                Author text null,
                EventDateUtc text null,
                CapturedAtUtc text null,
                PayloadJson text not null
            );

            create table if not exists SupplementalAttachment (
                SupplementalAttachmentId text primary key,
                DatapackSnapshotId text not null references DatapackSnapshot(DatapackSnapshotId),
                StreamKey text not null,
                EntityType text not null,
                SourceObjectId text null,
                SourceAttachmentId text null,
                FileName text null,
                MimeType text null,
                ContentLength integer null,
                SourceUrl text null,
                BlobStoragePath text null,
                CaptureStatus text null,
                CapturedAtUtc text null,
                PayloadJson text not null
            );

            create table if not exists LocalDraftOverlay (
                DraftId text primary key,
                OrganisationId text not null,
                SourceInvoiceId text not null,
                DocumentType text not null,
                Status text not null,
                Reference text null,
                DocumentNumber text null,
                CurrencyCode text not null,
                NetTotal real not null,
                TaxTotal real not null,
                GrossTotal real not null,
                Revision integer not null,
                PayloadJson text not null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists LocalOrganisationMembership (
                OrganisationId text not null,
                UserId text not null,
                Role text not null,
                Status text not null,
                CreatedAtUtc text not null,
                primary key (OrganisationId, UserId)
            );

            create table if not exists LocalContact (
                ContactId text primary key,
                OrganisationId text not null,
                DisplayName text not null,
                Email text null,
                Revision integer not null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists AccountingDraftDocument (
                DraftId text primary key,
                OrganisationId text not null,
                DocumentType text not null,
                ContactId text null,
                Status text not null,
                Reference text null,
                DocumentNumber text null,
                CurrencyCode text not null,
                TransactionDate text null,
                DueDate text null,
                NetTotal text not null,
                TaxTotal text not null,
                GrossTotal text not null,
                Revision integer not null,
                CreatedAtUtc text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists AccountingDraftLine (
                DraftLineId text primary key,
                DraftId text not null references AccountingDraftDocument(DraftId) on delete cascade,
                LineNumber integer not null,
                Description text not null,
                AccountCode text not null,
                Quantity text not null,
                UnitAmount text not null,
                TaxAmount text not null,
                unique(DraftId, LineNumber)
            );

            create table if not exists NumberSequence (
                OrganisationId text not null,
                SequenceName text not null,
                NextValue integer not null,
                UpdatedAtUtc text not null,
                primary key (OrganisationId, SequenceName)
            );

            create table if not exists PostingBatch (
                PostingBatchId text primary key,
                OrganisationId text not null,
                SourceDraftId text null,
                Operation text not null,
                IdempotencyKey text null,
                CreatedAtUtc text not null,
                unique(OrganisationId, IdempotencyKey)
            );

            create table if not exists PostedDocument (
                PostedDocumentId text primary key,
                OrganisationId text not null,
                SourceDraftId text not null unique,
                PostingBatchId text not null references PostingBatch(PostingBatchId),
                DocumentType text not null,
                DocumentNumber text null,
                Status text not null,
                Reference text null,
                CurrencyCode text not null,
                NetTotal text not null,
                TaxTotal text not null,
                GrossTotal text not null,
                SnapshotJson text not null,
                PostedAtUtc text not null
            );

            create table if not exists PostedLedgerEntry (
                LedgerEntryId text primary key,
                OrganisationId text not null,
                PostingBatchId text null references PostingBatch(PostingBatchId),
                SourceDraftId text null,
                ReversesLedgerEntryId text null references PostedLedgerEntry(LedgerEntryId),
                JournalNumber integer not null,
                PostedAtUtc text not null,
                SourceType text not null,
                Reference text null,
                unique(OrganisationId, JournalNumber)
            );

            create table if not exists PostedLedgerLine (
                LedgerLineId text primary key,
                LedgerEntryId text not null references PostedLedgerEntry(LedgerEntryId) on delete cascade,
                LineNumber integer not null,
                AccountCode text not null,
                AccountName text not null,
                Description text not null,
                Amount text not null,
                unique(LedgerEntryId, LineNumber)
            );

            create table if not exists Payment (
                PaymentId text primary key,
                OrganisationId text not null,
                LedgerEntryId text not null references PostedLedgerEntry(LedgerEntryId),
                PaymentType text not null,
                PaymentDateUtc text not null,
                BankAccountCode text not null,
                Reference text null,
                Amount text not null,
                IdempotencyKey text null,
                CreatedAtUtc text not null,
                unique(OrganisationId, IdempotencyKey)
            );

            create table if not exists PaymentAllocation (
                PaymentAllocationId text primary key,
                PaymentId text not null references Payment(PaymentId) on delete cascade,
                SourceDraftId text not null,
                Amount text not null,
                AllocatedAtUtc text not null,
                unique(PaymentId, SourceDraftId)
            );

            create table if not exists AllocationEvent (
                AllocationEventId text primary key,
                OrganisationId text not null,
                PaymentId text not null references Payment(PaymentId),
                SourceDraftId text not null,
                EventType text not null,
                ActorUserId text not null,
                Amount text not null,
                OccurredAtUtc text not null,
                PayloadJson text not null
            );

            create table if not exists SettlementStateProjection (
                SourceDraftId text primary key,
                OrganisationId text not null,
                DocumentType text not null,
                GrossTotal text not null,
                PaidAmount text not null,
                CreditedAmount text not null default '0',
                WrittenOffAmount text not null default '0',
                DueAmount text not null,
                SettlementStatus text not null,
                UpdatedAtUtc text not null
            );

            create table if not exists CorrectionEvent (
                CorrectionEventId text primary key,
                OrganisationId text not null,
                SourceDraftId text not null,
                LedgerEntryId text not null references PostedLedgerEntry(LedgerEntryId),
                CorrectionType text not null,
                Amount text not null,
                Reference text null,
                ActorUserId text not null,
                CreatedAtUtc text not null,
                PayloadJson text not null
            );

            create table if not exists CutoverState (
                OrganisationId text primary key,
                ConnectionMode text not null,
                CutoverDateUtc text null,
                OpeningBalancesAccepted integer not null,
                OpeningBalanceBasis text null,
                UpdatedAtUtc text not null
            );

            create table if not exists DocumentLifecycleEvent (
                LifecycleEventId text primary key,
                OrganisationId text not null,
                DocumentId text not null,
                DocumentType text not null,
                EventType text not null,
                ActorUserId text not null,
                FromStatus text null,
                ToStatus text not null,
                OccurredAtUtc text not null,
                PayloadJson text not null
            );

            create table if not exists PostingValidationResult (
                ValidationResultId text primary key,
                OrganisationId text not null,
                SourceDraftId text null,
                PostingBatchId text null references PostingBatch(PostingBatchId),
                ResultType text not null,
                Message text not null,
                CreatedAtUtc text not null
            );

            create table if not exists PostingAuditEvent (
                AuditEventId text primary key,
                OrganisationId text not null,
                ActorUserId text not null,
                Action text not null,
                EntityType text not null,
                EntityId text not null,
                EntityRevision integer not null,
                OccurredAtUtc text not null
            );

            create index if not exists IX_AccountingDraftDocument_Organisation
            on AccountingDraftDocument(OrganisationId, UpdatedAtUtc);

            create index if not exists IX_PostedLedgerEntry_Organisation
            on PostedLedgerEntry(OrganisationId, JournalNumber);

            insert into SchemaMigration (Version, AppliedAtUtc)
            values (1, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
            on conflict(Version) do nothing;
            """;
        // Every statement uses if not exists, so an existing table is left exactly as it was, with
        // no columns added; the EnsureColumn calls below exist for that case. The
        // unique(OrganisationId, IdempotencyKey) constraints on PostingBatch and Payment admit any
        // number of rows with a null key, because SQLite treats nulls as distinct in unique
        // constraints; only non-null keys are deduplicated. IX_EntitySnapshot_Resolve orders by
        // entity identity first and validity bounds last, which suits finding one entity's
        // snapshots across time.
        migrate.ExecuteNonQuery();

        // This call and the fifteen after it cover every nullable CompanyFile column in the create
        // statement, sixteen in all. They are listed because create table if not exists does not
        // change a CompanyFile table that already exists. In SQLite, a column added without a
        // default reads as null in rows already present, which is the case the coalesce backfill
        // below handles.
        EnsureColumn(connection, "CompanyFile", "CompanyGuid", "text null");
        EnsureColumn(connection, "CompanyFile", "CountryRegion", "text null");
        EnsureColumn(connection, "CompanyFile", "BaseCurrency", "text null");
        // This is the only integer column in the group, so the backfill's fallback of 7 is stored
        // as an integer rather than as text.
        EnsureColumn(connection, "CompanyFile", "FinancialYearStartMonth", "integer null");
        EnsureColumn(connection, "CompanyFile", "TaxModeRegion", "text null");
        // The backfill fills this from UpdatedAtUtc rather than from a literal, so a file that
        // never recorded an open time shows its last update time instead of null.
        EnsureColumn(connection, "CompanyFile", "LastOpenedAtUtc", "text null");
        EnsureColumn(connection, "CompanyFile", "OperatingMode", "text null");
        // The four owner columns are filled together by the backfill, which gives a single-user
        // file a placeholder owner with a generated id, a fixed display name and the role Owner.
        EnsureColumn(connection, "CompanyFile", "LocalOwnerUserId", "text null");
        EnsureColumn(connection, "CompanyFile", "LocalOwnerDisplayName", "text null");
        EnsureColumn(connection, "CompanyFile", "LocalOwnerEmail", "text null");
        EnsureColumn(connection, "CompanyFile", "LocalOwnerRole", "text null");
        // SourceDialect has to exist before the dialect backfill below runs, because that update
        // both reads and writes it.
        EnsureColumn(connection, "CompanyFile", "SourceDialect", "text null");
        // This is the column tested by the environment backfill's where clause; once any non-blank
        // value is stored here, that backfill leaves the row alone on every later run.
        EnsureColumn(connection, "CompanyFile", "SourceEnvironment", "text null");
        EnsureColumn(connection, "CompanyFile", "SourceInstanceId", "text null");
        EnsureColumn(connection, "CompanyFile", "SourceApiBaseUrl", "text null");
        // No backfill in this method sets CompanyLogoPath, so it stays null in existing rows until
        // a path is written elsewhere.
        EnsureColumn(connection, "CompanyFile", "CompanyLogoPath", "text null");
        // This lets a snapshot point at a QboEvidenceRun row alongside its ImportBatchId and
        // DatapackSnapshotId links. When foreign-key enforcement is on, SQLite only accepts adding
        // a column with a references clause if its default is null, which this nullable definition
        // meets.
        EnsureColumn(connection, "EntitySnapshot", "QboEvidenceRunId", "text null references QboEvidenceRun(RunId)");
        // Fills each missing company setting and owner field in place. Each assignment has the
        // form coalesce(column, fallback), so a value that is already present is kept and
        // rerunning the update changes nothing. The update has no where clause; because
        // CompanyFile allows only one row, it touches that row, or no row in a file that has no
        // company yet.
        using (var backfillCompanyProvenance = connection.CreateCommand())
        {
            // The two generated identifiers join the hex of random blobs of 4, 2, 2, 2 and 6 bytes
            // with dashes. That gives 8-4-4-4-12 lowercase hex digits, a 36-character string in
            // GUID layout. randomblob is evaluated separately in each expression, so CompanyGuid
            // and LocalOwnerUserId get different values. The other fallbacks are fixed literals:
            // for example, a null FinancialYearStartMonth becomes 7 and a null OperatingMode
            // becomes LocalSingleUser.
            backfillCompanyProvenance.CommandText = """
                update CompanyFile
                set
                    CompanyGuid = coalesce(CompanyGuid, lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(6)))),
                    CountryRegion = coalesce(CountryRegion, 'AU'),
                    BaseCurrency = coalesce(BaseCurrency, 'AUD'),
                    FinancialYearStartMonth = coalesce(FinancialYearStartMonth, 7),
                    TaxModeRegion = coalesce(TaxModeRegion, 'AU-GST'),
                    OperatingMode = coalesce(OperatingMode, 'LocalSingleUser'),
                    LocalOwnerUserId = coalesce(LocalOwnerUserId, lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(6)))),
                    LocalOwnerDisplayName = coalesce(LocalOwnerDisplayName, 'Local Owner'),
                    LocalOwnerEmail = coalesce(LocalOwnerEmail, 'local-owner@jalsavo.local'),
                    LocalOwnerRole = coalesce(LocalOwnerRole, 'Owner'),
                    LastOpenedAtUtc = coalesce(LastOpenedAtUtc, UpdatedAtUtc);
                """;
            // This must run after the EnsureColumn calls above. If any column named in the update
            // were still missing, SQLite would reject the whole statement with a no-such-column
            // error, and none of the fallbacks would be written.
            backfillCompanyProvenance.ExecuteNonQuery();
        }
        // Gives a company that has no source dialect one based on whether the file already holds
        // any imported data.
        using (var backfillDialect = connection.CreateCommand())
        {
            // The first branch is taken if any one of ImportBatch, DatapackImport, SourceRecord or
            // DatapackSnapshot has at least one row; exists stops at the first row it finds. A
            // file with any import therefore gets the imported dialect value, and a file with none
            // gets None. Only a null or blank dialect is replaced, and trim makes a value made
            // only of spaces count as blank. Any other value already stored is left alone.
            backfillDialect.CommandText = """
                update CompanyFile
                set SourceDialect = case
                    when exists (select 1 from ImportBatch limit 1)
                      or exists (select 1 from DatapackImport limit 1)
                      or exists (select 1 from SourceRecord limit 1)
                      or exists (select 1 from DatapackSnapshot limit 1)
                    then 'XeroBlue'
                    else 'None'
                end
                where SourceDialect is null or trim(SourceDialect) = '';
                """;
            // This must come before the environment backfill further down, which branches on
            // SourceDialect. In the other order, a blank dialect would fall to that update's else
            // branch and the file would be stamped Unspecified. Because that update skips rows
            // whose SourceEnvironment is already set, the wrong value would never be corrected on
            // a later run.
            backfillDialect.ExecuteNonQuery();
        }
        // Versions 2 through 15 are recorded by separate single-statement commands. on
        // conflict(Version) do nothing turns each insert into a no-op once that version exists, so
        // the AppliedAtUtc from the first run is kept rather than refreshed on every open.
        using (var schemaMigration = connection.CreateCommand())
        {
            // strftime with this pattern writes the current UTC time as ISO 8601 text, where %f
            // gives seconds to three decimal places and the Z is a literal suffix. This matches
            // the text timestamp columns used throughout the schema.
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (2, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            // Versions 3 to 6 follow with no schema statement of their own between them. Nothing
            // in this method reads a particular version number; only the highest one is checked at
            // the end.
            schemaMigration.ExecuteNonQuery();
        }
        // Each block disposes its command at the end of its using scope before the next command is
        // created, so only one command is live on the connection at any time.
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (3, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (4, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (5, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (6, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            // At this point versions 1 to 6 exist, whether the file is new or was opened before,
            // since every insert above either adds its row or finds it already present.
            schemaMigration.ExecuteNonQuery();
        }
        // AccountingDraftDocument gets its three nullable columns the same way CompanyFile did.
        // All three already appear in the create statement, so on a table that batch has just
        // created there is nothing left for these calls to add.
        EnsureColumn(connection, "AccountingDraftDocument", "DocumentNumber", "text null");
        // TransactionDate and DueDate are text like the other date columns. Ordering and comparing
        // them in SQL follows string order, which matches date order only when every value uses
        // the same fixed-width format.
        EnsureColumn(connection, "AccountingDraftDocument", "TransactionDate", "text null");
        EnsureColumn(connection, "AccountingDraftDocument", "DueDate", "text null");
        // Version 7 is inserted only after the three draft columns are in place, so in this
        // sequence a file recorded at 7 or higher has them.
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (7, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (8, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        // SQLite only lets a not-null column be added to an existing table when a non-null default
        // is given, so this definition repeats default '0' from the create statement. Settlement
        // rows already present then read a credited amount of zero instead of the change failing.
        EnsureColumn(connection, "SettlementStateProjection", "CreditedAmount", "text not null default '0'");
        // Like PaidAmount and DueAmount, this is text, so the default is the string '0'; how it is
        // turned into a number is up to the code that reads the projection.
        EnsureColumn(connection, "SettlementStateProjection", "WrittenOffAmount", "text not null default '0'");
        // Version 9 is inserted after the two settlement columns, so a file recorded at 9 or
        // higher has them.
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (9, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        // Versions 10 through 15 are each a bare marker in this method, with no statement beside
        // them.
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (10, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (11, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (12, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (13, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (14, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (15, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        // Creates the provider publishing tables and records version 16 in one batch. As with the
        // base schema, every statement is guarded, so rerunning leaves existing tables and the
        // existing version row as they are.
        using (var schemaMigration = connection.CreateCommand())
        {
            // ProviderOutboundOperation allows one operation per organisation and idempotency key;
            // the key is not null here, so every operation takes part in that check.
            // ProviderOutboundAttempt numbers attempts uniquely within an operation. The unique
            // OperationId on ProviderConfirmation allows at most one confirmation per operation.
            // ProviderRemoteMapping holds one mapping per organisation, binding, entity type and
            // local entity. Both indexes lead with OrganisationId, then Status, then CreatedAtUtc,
            // which suits listing one organisation's rows in a given status in creation order.
            schemaMigration.CommandText = """
                create table if not exists ProviderOutboundOperation (
                    OperationId text primary key,
                    OrganisationId text not null,
                    BindingId text not null,
                    EntityType text not null,
                    LocalEntityId text not null,
                    LocalRevision integer not null,
                    RecordAuthority text not null,
                    OperationKind text not null,
                    DependencyGroup text not null,
                    IdempotencyKey text not null,
                    PayloadHash text not null,
                    PayloadJson text not null,
                    Status text not null,
                    CreatedAtUtc text not null,
                    UpdatedAtUtc text not null,
                    LastError text null,
                    unique(OrganisationId, IdempotencyKey)
                );

                create index if not exists IX_ProviderOutboundOperation_OrganisationStatus
                on ProviderOutboundOperation(OrganisationId, Status, CreatedAtUtc);

                create table if not exists ProviderOutboundAttempt (
                    AttemptId text primary key,
                    OperationId text not null references ProviderOutboundOperation(OperationId),
                    AttemptNumber integer not null,
                    Status text not null,
                    StartedAtUtc text not null,
                    CompletedAtUtc text null,
                    HttpStatusCode integer null,
                    ProviderRequestId text null,
                    ErrorCode text null,
                    ErrorMessage text null,
                    ResponsePayloadHash text null,
                    unique(OperationId, AttemptNumber)
                );

                create table if not exists ProviderRemoteMapping (
                    MappingId text primary key,
                    OrganisationId text not null,
                    BindingId text not null,
                    EntityType text not null,
                    LocalEntityId text not null,
                    RecordAuthority text not null,
                    RemoteSystem text not null,
                    RemoteOrganisationId text not null,
                    RemoteEntityId text not null,
                    RemoteRevision text null,
                    State text not null,
                    CreatedAtUtc text not null,
                    UpdatedAtUtc text not null,
                    unique(OrganisationId, BindingId, EntityType, LocalEntityId)
                );

                create table if not exists ProviderConfirmation (
                    ConfirmationId text primary key,
                    OperationId text not null unique references ProviderOutboundOperation(OperationId),
                    EvidenceImportId text null,
                    EvidenceFrontier text null,
                    Status text not null,
                    DetailJson text not null,
                    CreatedAtUtc text not null,
                    UpdatedAtUtc text not null
                );

                create table if not exists ProviderSyncTask (
                    TaskId text primary key,
                    OrganisationId text not null,
                    OperationId text null references ProviderOutboundOperation(OperationId),
                    TaskType text not null,
                    Status text not null,
                    Summary text not null,
                    DetailJson text not null,
                    CreatedAtUtc text not null,
                    UpdatedAtUtc text not null
                );

                create index if not exists IX_ProviderSyncTask_OrganisationStatus
                on ProviderSyncTask(OrganisationId, Status, CreatedAtUtc);

                insert into SchemaMigration (Version, AppliedAtUtc)
                values (16, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            // The batch runs without a transaction, so a failure after some of the creates leaves
            // those tables in place. The guards mean a later run creates only what is still
            // missing, then inserts version 16.
            schemaMigration.ExecuteNonQuery();
        }
        // Sets the source environment, instance id and API base address from SourceDialect for a
        // company whose environment is blank.
        using (var backfill = connection.CreateCommand())
        {
            // Where this update applies, it overwrites all three columns together from the
            // dialect, including SourceInstanceId and SourceApiBaseUrl even if they already held
            // values. A dialect that matches neither named case, such as None, gets Unspecified
            // with a null instance id and a null address. Rows whose SourceEnvironment is already
            // set are skipped, so after the first successful run this update changes nothing.
            backfill.CommandText = """
                update CompanyFile
                set SourceEnvironment = case SourceDialect
                        when 'XeroBlue' then 'Production'
                        when 'Qbo' then 'Uat'
                        else 'Unspecified'
                    end,
                    SourceInstanceId = case SourceDialect
                        when 'XeroBlue' then 'xb-v31-uk-production'
                        when 'Qbo' then 'qbo-v3-hetzner-uat'
                        else null
                    end,
                    SourceApiBaseUrl = case SourceDialect
                        when 'XeroBlue' then 'https://api.xb.v31.uk.gardevo.com/'
                        when 'Qbo' then 'https://api.qbo.v3.gardevo.com/'
                        else null
                    end
                where SourceEnvironment is null or trim(SourceEnvironment) = '';
                """;
            // It reads the SourceDialect written by the dialect backfill. The three columns it
            // sets must already exist, which is why their EnsureColumn calls come before it.
            backfill.ExecuteNonQuery();
        }
        using (var schemaMigration = connection.CreateCommand())
        {
            // Version 17 is the last version inserted here, and it comes after the environment
            // backfill, so in this sequence a file recorded at 17 has had that update applied.
            schemaMigration.CommandText = """
                insert into SchemaMigration (Version, AppliedAtUtc)
                values (17, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                on conflict(Version) do nothing;
                """;
            schemaMigration.ExecuteNonQuery();
        }
        // Takes the highest version rather than counting rows, so any row with a higher number
        // also satisfies the check. Convert.ToInt32 with the invariant culture turns the scalar
        // result into an int without depending on the machine's culture settings. Versions 1 to 17
        // have just been inserted or found, so the table is not empty here and the maximum is at
        // least 17.
        var schemaVersion = Convert.ToInt32(
            Scalar(connection, "select max(Version) from SchemaMigration;"),
            CultureInfo.InvariantCulture);
        // With a maximum of 17, a CurrentSchemaVersion of 17 or less passes. A value of 18 would
        // make every call throw, because nothing above inserts a row numbered 18.
        if (schemaVersion < CurrentSchemaVersion)
        {
            // Throwing stops the caller from going on with a file whose recorded version is too
            // low, and the message carries both the version found and the version required. Every
            // step already run above stays applied.
            throw new InvalidOperationException(
                $"Local company file schema version {schemaVersion} is older than required version {CurrentSchemaVersion}.");
        }
    }
}
