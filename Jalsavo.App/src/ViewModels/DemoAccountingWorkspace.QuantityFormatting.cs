/*
 * Helpers that read text out of XML elements and rewrite numeric strings in invariant-culture
 * form, so parsed values come out the same whatever the machine's locale.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Jalsavo.Application;
using Jalsavo.Contracts;
using Jalsavo.Domain;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Tries each name in order, searching all descendants rather than only direct children and
    /// matching local names case-insensitively; only the first element found for a name is checked,
    /// so if it is blank the next name is tried.
    /// </summary>
    private static string ChildText(XElement element, IReadOnlyList<string> elementNames, string fallback)
    {
        foreach (var elementName in elementNames)
        {
            var value = element
                .Descendants()
                .FirstOrDefault(child => string.Equals(child.Name.LocalName, elementName, StringComparison.OrdinalIgnoreCase))
                ?.Value
                .Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return fallback;
    }

    private static string FormatQuantity(string value)
    {
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            return SafeText(value, "0");
        }

        // For example, "1,250.5000" becomes "1250.5" and "1.23456" becomes "1.2346".
        return parsed.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static string DecimalText(string value, string format = "0.####")
    {
        // Unlike FormatQuantity, text that does not parse always yields the literal "0".
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed.ToString(format, CultureInfo.InvariantCulture)
            : "0";
    }
}
