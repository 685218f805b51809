namespace Jalsavo.Application.Operations;

/// <summary>
/// One file included in a company backup package.
/// </summary>
/// <param name="RelativePath">Path of the file inside the package.</param>
/// <param name="SizeBytes">Byte length of the file.</param>
/// <param name="Sha256">SHA-256 digest of the file.</param>
public sealed record CompanyBackupFile(
    string RelativePath,
    long SizeBytes,
    string Sha256);
