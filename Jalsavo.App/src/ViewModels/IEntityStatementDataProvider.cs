/*
 * Hides one entity type's statements behind a common contract. String properties give the labels,
 * messages and keys to show, and ActionAvailability tells which actions apply. Three methods list
 * the entities that can be picked, build one statement for an entity id, or build a whole run. All
 * three take the same EntityStatementOptions.
 */
using System.Collections.Generic;

namespace Jalsavo.App.ViewModels;

public interface IEntityStatementDataProvider
{
    string ProviderKey { get; }
    string EntityTypeSingular { get; }
    string EntityTypePlural { get; }
    string StatementTitle { get; }
    string Breadcrumb { get; }
    string DocumentPluralLabel { get; }
    string OpenDocumentOptionLabel { get; }
    string ZeroBalanceOptionLabel { get; }
    string ActivityLabel { get; }
    string EmptySelectionMessage { get; }
    string EmptyStatementMessage { get; }
    string FooterNounSummary { get; }
    string DocumentSectionKey { get; }
    EntityStatementActionAvailability ActionAvailability { get; }
    IReadOnlyList<EntityStatementEntityOption> ListSelectableEntities(EntityStatementOptions options);
    EntityStatementReportModel BuildSingleStatement(string entityId, EntityStatementOptions options);
    EntityStatementRunResult BuildStatementRun(EntityStatementOptions options);
}
