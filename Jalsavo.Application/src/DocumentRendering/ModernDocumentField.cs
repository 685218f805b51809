/*
 * Pairs a label with its display value in rendered document layouts.
 */
namespace Jalsavo.Application.DocumentRendering;

internal sealed record ModernDocumentField(string Label, string Value);
