/*
 * Carries only a fixed SourceName string, the same for every instance.
 */
namespace Jalsavo.Import.GardeVo;

public sealed class GardeVoImportMarker
{
    public string SourceName => "GardeVo";
}
