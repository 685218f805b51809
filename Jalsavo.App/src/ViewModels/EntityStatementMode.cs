/*
 * Chooses between a single-entity statement and a statement run; the default value, zero, is
 * SingleEntity.
 */
namespace Jalsavo.App.ViewModels;

public enum EntityStatementMode
{
    SingleEntity = 0,
    StatementRun = 1
}
