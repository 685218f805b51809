/*
 * Summarises one section: whether it is known, present or empty, its record count and its expected
 * element.
 */
namespace Jalsavo.Import.GardeVo;

public sealed record GardeVoSectionSummary(
    string Name,
    bool IsKnown,
    bool WasPresent,
    bool IsEmpty,
    int RecordCount,
    string? ExpectedRecordElementName
);
