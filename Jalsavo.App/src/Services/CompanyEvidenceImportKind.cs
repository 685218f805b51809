namespace Jalsavo.App.Services;

/// <summary>
/// The kind of source evidence an import brings into a company file; a file holds one kind only.
/// </summary>
public enum CompanyEvidenceImportKind
{
    XmlSnapshot,
    Datapack
}
