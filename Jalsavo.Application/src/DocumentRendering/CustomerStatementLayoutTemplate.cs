/*
 * Immutable layout settings for customer statements, with one shared built-in default.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record CustomerStatementLayoutTemplate(
    string TemplateId,
    int Version,
    string Name,
    string AccentColour,
    string FontFamily)
{
    /// <summary>
    /// Created once and shared by every caller; use a `with` expression to get a changed copy.
    /// </summary>
    public static CustomerStatementLayoutTemplate Default { get; } = new(
        TemplateId: "jalsavo-default-customer-statement",
        Version: 1,
        Name: "Jalsavo Default Customer Statement",
        AccentColour: "#2563EB",
        FontFamily: "Helvetica");
}
