/*
 * Holds the en-AU culture that Money uses to format currency amounts.
 */
using System.Globalization;

namespace Jalsavo.Application.DocumentRendering;

public sealed partial class CreditNoteDocumentRenderer
{
    private static readonly CultureInfo AustralianCulture = CultureInfo.GetCultureInfo("en-AU");
}
