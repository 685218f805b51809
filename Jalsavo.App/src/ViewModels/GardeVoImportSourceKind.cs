/*
 * Import source kinds; the default value, zero, is SingleSnapshot.
 */
namespace Jalsavo.App.ViewModels;

public enum GardeVoImportSourceKind
{
    SingleSnapshot = 0,
    SyntheticBackup = 1
}
