/*
 * Chooses which GardeVo source API a company file talks to. SelectableEnvironments limits the
 * environment choice for each desktop channel. Resolve turns a channel, environment, dialect and
 * region into a profile holding an instance id, a base URI and a disclosure text. FromPinnedHeader
 * rebuilds a profile from the values stored in a company file header instead of looking it up.
 * QuickBooksOnline never resolves to a Production profile: it ends in either the Local or the UAT
 * branch.
 */
using Jalsavo.Domain.Integration;
using Jalsavo.Persistence.Sqlite;
using System;
using System.Collections.Generic;

namespace Jalsavo.App.Services;

public sealed record GardeVoSourceEndpointProfile(
    JalsavoSourceEnvironment Environment,
    JalsavoSourceDialect Dialect,
    string Region,
    string SourceInstanceId,
    Uri ApiBaseUri,
    string Disclosure);

/// <summary>
/// Maps channel, environment, dialect and region to one endpoint profile. The None dialect value
/// means none is chosen and is always rejected.
/// </summary>
public static class GardeVoSourceEndpointCatalog
{
    /// <summary>
    /// Read from the desktop channel settings each time it is accessed.
    /// </summary>
    public static JalsavoDesktopChannel CurrentDesktopChannel => JalsavoDesktopChannelSettings.Current;

    /// <summary>
    /// The Uat channel offers Uat and Local; every other channel offers Production only.
    /// </summary>
    public static IReadOnlyList<JalsavoSourceEnvironment> SelectableEnvironments(JalsavoDesktopChannel channel)
        => channel == JalsavoDesktopChannel.Uat
            ? [JalsavoSourceEnvironment.Uat, JalsavoSourceEnvironment.Local]
            : [JalsavoSourceEnvironment.Production];

    public static GardeVoSourceEndpointProfile Resolve(
        JalsavoDesktopChannel channel,
        JalsavoSourceEnvironment requestedEnvironment,
        JalsavoSourceDialect dialect,
        string? region)
    {
        if (dialect == JalsavoSourceDialect.None)
        {
            throw new ArgumentException("A source dialect is required.", nameof(dialect));
        }

        // A blank region defaults to UK; otherwise it is trimmed and upper-cased, so " au "
        // becomes "AU".
        var normalizedRegion = string.IsNullOrWhiteSpace(region) ? "UK" : region.Trim().ToUpperInvariant();
        // Local profiles exist only for UK. LocalApiBaseUrl gets a per-dialect flag and a default
        // address: the QuickBooksOnline form for that dialect, the xb form for the rest.
        if (requestedEnvironment == JalsavoSourceEnvironment.Local)
        {
            if (normalizedRegion != "UK")
            {
                throw new InvalidOperationException("Local GardeVo profiles currently support the UK route only.");
            }

            return dialect != JalsavoSourceDialect.QuickBooksOnline
                ? Profile(JalsavoSourceEnvironment.Local, dialect, normalizedRegion, "xb-v3-jalsavo-local", JalsavoDesktopChannelSettings.LocalApiBaseUrl(false, "https://api.a101.xb.v3.gardevo.localhost/"), "Local developer service")
                : Profile(JalsavoSourceEnvironment.Local, dialect, normalizedRegion, "qbo-v3-local", JalsavoDesktopChannelSettings.LocalApiBaseUrl(true, "https://api.qbo.v3.gardevo.local/"), "Local developer service");
        }

        // Under the Production channel, QuickBooksOnline comes here whatever environment was
        // requested, and its disclosure then says the UAT service is shared rather than
        // production-isolated.
        if (requestedEnvironment == JalsavoSourceEnvironment.Uat
            || (channel == JalsavoDesktopChannel.Production && dialect == JalsavoSourceDialect.QuickBooksOnline))
        {
            if (normalizedRegion != "UK")
            {
                throw new InvalidOperationException("The GardeVo UAT profiles currently support the UK route only.");
            }

            return dialect != JalsavoSourceDialect.QuickBooksOnline
                ? Profile(JalsavoSourceEnvironment.Uat, dialect, normalizedRegion, "xb-v3-hetzner-uat", "https://api.xb.v3.sync-source.example/", "Hertzner UAT service")
                : Profile(JalsavoSourceEnvironment.Uat, dialect, normalizedRegion, "qbo-v3-hetzner-uat", "https://api.qbo.v3.sync-source.example/",
                    channel == JalsavoDesktopChannel.Production ? "Temporary shared QBO UAT service; not production-isolated" : "Hertzner UAT service");
        }

        // Any environment still left apart from Production, such as Unspecified, stops here.
        if (requestedEnvironment != JalsavoSourceEnvironment.Production)
        {
            throw new InvalidOperationException($"Unsupported GardeVo environment: {requestedEnvironment}.");
        }

        // Reached only off the Production channel. The call is repeated as Uat with the region
        // already normalised, so it lands in the UAT branch above.
        if (dialect == JalsavoSourceDialect.QuickBooksOnline)
        {
            return Resolve(channel, JalsavoSourceEnvironment.Uat, dialect, normalizedRegion);
        }

        // Production xb routes exist for UK, AU and NZ only; for example "nz" becomes "NZ" and
        // gets the xb-nz-production instance. Any other region throws.
        return normalizedRegion switch
        {
            "UK" => Profile(JalsavoSourceEnvironment.Production, dialect, normalizedRegion, "xb-v31-uk-production", "https://api.xb.v31.uk.sync-source.example/", "Production service"),
            "AU" => Profile(JalsavoSourceEnvironment.Production, dialect, normalizedRegion, "xb-v31-au-production", "https://api.xb.v31.au.sync-source.example/", "Production service"),
            "NZ" => Profile(JalsavoSourceEnvironment.Production, dialect, normalizedRegion, "xb-nz-production", "https://v3-api.sync-source.example/", "Production service"),
            _ => throw new InvalidOperationException($"No production XB endpoint is available for {normalizedRegion}.")
        };
    }

    /// <summary>
    /// The stored dialect, environment, instance id and an absolute base URL must all be present,
    /// or the header is rejected. The region is reported as "Pinned" because the header does not
    /// record one.
    /// </summary>
    public static GardeVoSourceEndpointProfile FromPinnedHeader(LocalCompanyFileHeader header)
    {
        if (header.SourceDialect == JalsavoSourceDialect.None
            || header.SourceEnvironment == JalsavoSourceEnvironment.Unspecified
            || string.IsNullOrWhiteSpace(header.SourceInstanceId)
            || !Uri.TryCreate(header.SourceApiBaseUrl, UriKind.Absolute, out var apiBaseUrl))
        {
            throw new InvalidOperationException("The company file does not contain a complete pinned source profile.");
        }

        return new GardeVoSourceEndpointProfile(header.SourceEnvironment, header.SourceDialect, "Pinned", header.SourceInstanceId, EnsureTrailingSlash(apiBaseUrl), $"{header.SourceEnvironment} source pinned by this company file");
    }

    /// <summary>
    /// new Uri throws on a malformed string, so each fixed address above must be absolute.
    /// </summary>
    private static GardeVoSourceEndpointProfile Profile(
        JalsavoSourceEnvironment environment,
        JalsavoSourceDialect dialect,
        string region,
        string sourceInstanceId,
        string apiBaseUrl,
        string disclosure)
        => new(environment, dialect, region, sourceInstanceId, new Uri(apiBaseUrl), disclosure);

    private static Uri EnsureTrailingSlash(Uri uri)
        => uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? uri
            : new Uri(uri.AbsoluteUri + "/");
}
