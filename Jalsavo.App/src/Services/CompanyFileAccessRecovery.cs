using System.IO;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.Services;

/// <summary>
/// Presents native file access failures without weakening the company-file
/// contract: users are directed to platform access controls, not downgraded
/// schema rules or alternate storage semantics.
/// </summary>
public static class CompanyFileAccessRecovery
{
    /// <summary>
    /// Only access-denied failures are rewritten. Every other failure keeps the validation's own
    /// message.
    /// </summary>
    public static string MessageFor(
        string path,
        LocalCompanyFileValidationResult validation)
    {
        if (validation.FailureKind != LocalCompanyFileValidationFailureKind.AccessDenied)
        {
            return validation.Message;
        }

        // Names only the file, not its full path, and tells the user the file is unchanged before
        // giving the platform steps.
        return "Jalsavo cannot access " + Path.GetFileName(path) +
            " because macOS access to its folder is disabled. The company file has not been changed. In System Settings, open Privacy & Security > Files & Folders, enable the folder for Jalsavo, then choose Open Company File and select it again. You can also move the file to ~/Jalsavo/Companies while Jalsavo is closed.";
    }
}
