/*
 * Carries the identifying details reported when an export for a local organisation's attachment
 * lands.
 */
using System;

namespace Jalsavo.Application.Sync;

public sealed record GardeVoEvidenceLandedExport(
    Guid LocalOrganisationId,
    Guid AttachmentId,
    string Mode,
    string WindowStartCursor,
    string WindowEndCursor,
    Guid ExportJobId,
    Guid DatapackImportId);
