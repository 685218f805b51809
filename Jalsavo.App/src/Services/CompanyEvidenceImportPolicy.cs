/*
 * Resolves an import path to a datapack directory and keeps a company file from holding a blend of
 * GardeVo XML snapshots and Jalsavo datapacks. EnsureCompatible skips files not yet on disk,
 * otherwise loads evidence state through LoadEvidenceOrThrow, which rejects an already blended
 * file, and admits the import only into an empty file or one of the same series.
 */
using System.IO;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

public static class CompanyEvidenceImportPolicy
{
    /// <summary>
    /// Accepts either a directory holding manifest.json or the manifest.json file itself, matched
    /// case-insensitively by name, and returns the directory; anything else gives null.
    /// </summary>
    public static string? ResolveDatapackPath(string importPath)
    {
        if (Directory.Exists(importPath) &&
            File.Exists(Path.Combine(importPath, "manifest.json")))
        {
            return importPath;
        }

        if (File.Exists(importPath) &&
            string.Equals(Path.GetFileName(importPath), "manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            var datapackDirectory = Path.GetDirectoryName(importPath);
            if (!string.IsNullOrWhiteSpace(datapackDirectory))
            {
                return datapackDirectory;
            }
        }

        return null;
    }

    public static CompanyFileEvidenceState LoadEvidenceOrThrow(LocalCompanyFileDatabase database)
    {
        var evidenceState = database.LoadEvidenceState();
        if (evidenceState.IsUnsupportedEvidenceShape)
        {
            throw new InvalidOperationException(
                $"Unsupported company source evidence shape in {Path.GetFileName(database.DatabasePath)}: {evidenceState.Summary}. " +
                "A company file must contain either GardeVo XML snapshots or Jalsavo datapacks, not a blend.");
        }

        return evidenceState;
    }

    public static void EnsureCompatible(
        LocalCompanyFileDatabase database,
        CompanyEvidenceImportKind incomingKind)
    {
        // A file not yet created has no evidence to conflict with.
        if (!File.Exists(database.DatabasePath))
        {
            return;
        }

        var evidenceState = LoadEvidenceOrThrow(database);
        // Unrecognised kinds fall to false and are rejected.
        var isCompatible = incomingKind switch
        {
            CompanyEvidenceImportKind.XmlSnapshot => evidenceState.IsEmpty || evidenceState.IsSnapshotSeries,
            CompanyEvidenceImportKind.Datapack => evidenceState.IsEmpty || evidenceState.IsDatapackSeries,
            _ => false
        };
        if (isCompatible)
        {
            return;
        }

        // Every kind other than XmlSnapshot is described as a datapack.
        var incomingDescription = incomingKind switch
        {
            CompanyEvidenceImportKind.XmlSnapshot => "a GardeVo XML snapshot",
            _ => "an Jalsavo datapack"
        };
        throw new InvalidOperationException(
            $"Cannot import {incomingDescription} into {Path.GetFileName(database.DatabasePath)} because it already contains {evidenceState.Summary}. " +
            "Create a new company file when switching between XML snapshots and datapacks.");
    }
}
