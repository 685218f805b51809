using System.IO;

namespace Jalsavo.App.Services;

/// <summary>
/// Presentation-neutral company-file picker naming rules. This is deliberately
/// not an application service and does not validate or create company files.
/// </summary>
public static class CompanyFilePickerNaming
{
    public const string Extension = ".jalsavo";

    public static string SuggestedNameWithoutExtension(string suggestedFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var name = Path.GetFileName(suggestedFileName.Trim());
        // Strips every trailing copy, case-insensitively, so "a.jalsavo.JALSAVO" becomes
        // "a".
        while (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^Extension.Length];
        }

        // A name that was only the extension, such as ".jalsavo", falls back to the default
        // name.
        return string.IsNullOrWhiteSpace(name)
            ? "new-jalsavo-company"
            : name;
    }

    public static string NormalizeSelectedPath(string selectedPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selectedPath);

        var normalizedPath = selectedPath.Trim();

        // Native GTK save dialogs can return contradictory display-name/path
        // state. Collapse doubled suffixes into the one canonical extension.
        const string repeatedExtension = Extension + Extension;
        // Removes one extension per pass until a single copy remains, so
        // "x.jalsavo.jalsavo.jalsavo" ends as "x.jalsavo".
        while (normalizedPath.EndsWith(repeatedExtension, StringComparison.OrdinalIgnoreCase))
        {
            normalizedPath = normalizedPath[..^Extension.Length];
        }

        // A path without the extension gets it appended, so "books" becomes "books.jalsavo";
        // other extensions are kept, giving "books.db.jalsavo".
        if (!normalizedPath.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            normalizedPath += Extension;
        }

        return normalizedPath;
    }
}
