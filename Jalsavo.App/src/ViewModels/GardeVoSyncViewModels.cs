/*
 * Turns sync run records, bridge organisation summaries and sync exceptions into display-ready
 * strings for the app's GardeVo screens. Each record holds only formatted text or flags, and its
 * static factory does all conversion once. Blank source values get placeholders such as "-" or
 * "Organisation {id}". Failures are normalised to a "Failed during {stage}" label plus a message
 * that combines stage-specific guidance with the exception text.
 */
using System;
using Jalsavo.Application.Sync;
using Jalsavo.Integration.GardeVo;

namespace Jalsavo.App.ViewModels;

public sealed record GardeVoEvidenceSyncRunViewModel(
    string Mode,
    string Status,
    string StartedAt,
    string CompletedAt,
    string Detail
)
{
    /// <summary>
    /// Times are shown in local time in the short "g" format, and a null completion time reads "In
    /// progress". Only a Completed run shows its export and import identifiers in "D" Guid form;
    /// any other status shows its error message, or a fallback when that is blank.
    /// </summary>
    public static GardeVoEvidenceSyncRunViewModel From(GardeVoEvidenceSyncRun run)
        => new(
            run.Mode,
            run.Status.ToString(),
            run.StartedAtUtc.ToLocalTime().ToString("g"),
            run.CompletedAtUtc?.ToLocalTime().ToString("g") ?? "In progress",
            run.Status == GardeVoEvidenceSyncRunStatus.Completed
                ? $"Export {run.ExportJobId:D} · import {run.DatapackImportId:D}"
                : string.IsNullOrWhiteSpace(run.ErrorMessage)
                    ? "No additional detail"
                    : run.ErrorMessage
        );
}

public sealed record GardeVoBridgeOrganisationOptionViewModel(
    int GardeVoOrganisationId,
    string OrganisationName,
    string SourceDialect,
    string SourceOrganisationRef,
    bool IsConnected,
    string BaseCurrency,
    string CountryCode
)
{
    public string DisplayName => $"{OrganisationName} ({GardeVoOrganisationId})";

    /// <summary>
    /// Only the exact, case-sensitive dialect "qbo" gets Realm/QuickBooks wording; every other
    /// dialect gets Tenant/Xero wording.
    /// </summary>
    public string Detail => IsConnected
        ? $"{(SourceDialect == "qbo" ? "Realm" : "Tenant")} {SourceOrganisationRef} · {BaseCurrency} · {CountryCode}"
        : $"{(SourceDialect == "qbo" ? "QuickBooks" : "Xero")} connection unavailable";

    /// <summary>
    /// Takes the effective reference and connection flag rather than raw fields, so Detail reflects
    /// those values.
    /// </summary>
    public static GardeVoBridgeOrganisationOptionViewModel From(
        GardeVoBridgeOrganisationSummary organisation
    ) => new(
        organisation.GardeVoOrganisationId,
        string.IsNullOrWhiteSpace(organisation.OrganisationName)
            ? $"Organisation {organisation.GardeVoOrganisationId}"
            : organisation.OrganisationName,
        organisation.SourceDialect,
        organisation.EffectiveSourceOrganisationRef,
        organisation.EffectiveIsConnected,
        string.IsNullOrWhiteSpace(organisation.BaseCurrency)
            ? "-"
            : organisation.BaseCurrency,
        string.IsNullOrWhiteSpace(organisation.CountryCode)
            ? "-"
            : organisation.CountryCode
    );
}

public sealed record GardeVoSyncFailurePresentation(
    string Stage,
    string Message
)
{
    public static GardeVoSyncFailurePresentation Create(
        string activeStage,
        Exception exception
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(activeStage);
        ArgumentNullException.ThrowIfNull(exception);

        // Strips an existing "Failed during " prefix, matched case-insensitively, so a stage label
        // that was already produced here is not wrapped twice. For example, "Failed during
        // Discovering remote evidence" becomes "Discovering remote evidence".
        var stage = activeStage.StartsWith(
            "Failed during ",
            StringComparison.OrdinalIgnoreCase
        )
            ? activeStage["Failed during ".Length..]
            : activeStage;
        // The switch compares exactly and case-sensitively. A stage whose casing differs from
        // these labels, or any unknown stage, gets the generic guidance.
        var guidance = stage switch
        {
            "Restoring GardeVo authorisation" =>
                "Sign in again to the pinned organisation, then retry.",
            "Discovering remote evidence" =>
                "Retry the update. The durable export can resume without advancing the accepted cursor.",
            "Verifying inbound evidence" =>
                "Review the evidence verification result, then retry after correcting the reported package problem.",
            "Publishing local outcomes" =>
                "Review the failed Sync task before retrying; ambiguous writes will be confirmed before resubmission.",
            "Recovering ambiguous outcomes" =>
                "Retry confirmation lookup; do not recreate the provider record manually.",
            "Pulling confirmation evidence" =>
                "Retry the confirmation pull. The published operation remains awaiting evidence.",
            "Verifying provider confirmation" =>
                "Review the provider comparison task before retrying publication.",
            _ => "Review Sync activity for the failed step, then retry."
        };

        // For stage "Pulling confirmation evidence", the message says "failed during pulling
        // confirmation evidence", then the guidance, then the exception message.
        return new(
            $"Failed during {stage}",
            $"GardeVo update failed during {stage.ToLowerInvariant()}; the previous accepted cursor was preserved. {guidance} {exception.Message}"
        );
    }
}
