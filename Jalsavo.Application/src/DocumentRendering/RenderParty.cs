/*
 * Rendered party record; LogoDataUri can be set only through an initializer.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record RenderParty(string Name, IReadOnlyList<string> AddressLines, string? Email = null, string? TaxNumber = null)
{
    public string? LogoDataUri { get; init; }
}
