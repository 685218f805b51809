/*
 * Adapts an entity statement report to IEntityStatementDataProvider by holding a fixed set of
 * display strings and three delegates supplied at construction. Every interface call passes its
 * arguments unchanged to the matching delegate and returns that delegate's result. One class can
 * therefore serve different entity types by wiring in different labels and builders. Nothing is
 * cached or validated here.
 */
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public sealed class EntityStatementDataProvider : IEntityStatementDataProvider
{
    /// <summary>
    /// Delegates are stored without null checks. A null one surfaces only when its method is
    /// called, as a NullReferenceException.
    /// </summary>
    private readonly Func<EntityStatementOptions, IReadOnlyList<EntityStatementEntityOption>> _listEntities;
    private readonly Func<string, EntityStatementOptions, EntityStatementReportModel> _buildSingle;
    private readonly Func<EntityStatementOptions, EntityStatementRunResult> _buildRun;

    /// <summary>
    /// Parameters map one-to-one onto properties of the same name. Because most of them are
    /// strings, swapping two labels in a call still compiles but shows the wrong text.
    /// </summary>
    public EntityStatementDataProvider(
        string providerKey,
        string entityTypeSingular,
        string entityTypePlural,
        string statementTitle,
        string breadcrumb,
        string documentPluralLabel,
        string openDocumentOptionLabel,
        string zeroBalanceOptionLabel,
        string activityLabel,
        string emptySelectionMessage,
        string emptyStatementMessage,
        string footerNounSummary,
        string documentSectionKey,
        EntityStatementActionAvailability actionAvailability,
        Func<EntityStatementOptions, IReadOnlyList<EntityStatementEntityOption>> listEntities,
        Func<string, EntityStatementOptions, EntityStatementReportModel> buildSingle,
        Func<EntityStatementOptions, EntityStatementRunResult> buildRun)
    {
        ProviderKey = providerKey;
        EntityTypeSingular = entityTypeSingular;
        EntityTypePlural = entityTypePlural;
        StatementTitle = statementTitle;
        Breadcrumb = breadcrumb;
        DocumentPluralLabel = documentPluralLabel;
        OpenDocumentOptionLabel = openDocumentOptionLabel;
        ZeroBalanceOptionLabel = zeroBalanceOptionLabel;
        ActivityLabel = activityLabel;
        EmptySelectionMessage = emptySelectionMessage;
        EmptyStatementMessage = emptyStatementMessage;
        FooterNounSummary = footerNounSummary;
        DocumentSectionKey = documentSectionKey;
        ActionAvailability = actionAvailability;
        _listEntities = listEntities;
        _buildSingle = buildSingle;
        _buildRun = buildRun;
    }

    public string ProviderKey { get; }
    public string EntityTypeSingular { get; }
    public string EntityTypePlural { get; }
    public string StatementTitle { get; }
    public string Breadcrumb { get; }
    public string DocumentPluralLabel { get; }
    public string OpenDocumentOptionLabel { get; }
    public string ZeroBalanceOptionLabel { get; }
    public string ActivityLabel { get; }
    public string EmptySelectionMessage { get; }
    public string EmptyStatementMessage { get; }
    public string FooterNounSummary { get; }
    public string DocumentSectionKey { get; }
    public EntityStatementActionAvailability ActionAvailability { get; }

    /// <summary>
    /// Calls the list delegate with the caller's options on every call, and no result is kept
    /// between calls.
    /// </summary>
    public IReadOnlyList<EntityStatementEntityOption> ListSelectableEntities(EntityStatementOptions options) =>
        _listEntities(options);

    /// <summary>
    /// Passes entityId and options straight to the single-statement builder, so what an unknown id
    /// yields depends on that delegate.
    /// </summary>
    public EntityStatementReportModel BuildSingleStatement(string entityId, EntityStatementOptions options) =>
        _buildSingle(entityId, options);

    /// <summary>
    /// Builds the multi-entity run from the options alone, with no entity id.
    /// </summary>
    public EntityStatementRunResult BuildStatementRun(EntityStatementOptions options) =>
        _buildRun(options);
}
