/*
 * Status of each item in a statement run; the default value, zero, is Ready.
 */
namespace Jalsavo.App.ViewModels;

public enum EntityStatementRunItemStatus
{
    Ready = 0,
    NoBalance = 1,
    MissingEmail = 2,
    NoActivity = 3,
    Error = 4
}
