/*
 * Report implementation states; the default value, zero, is Available rather than pending.
 */
namespace Jalsavo.App.ViewModels;

public enum ReportImplementationStatus
{
    Available = 0,
    HarnessPending = 1,
    Unsupported = 2
}
