/*
 * Immutable record carrying the chosen entity, as-at date, ageing, currency, inclusion and
 * grouping settings for a statement.
 */
using System;

namespace Jalsavo.App.ViewModels;

public sealed record EntityStatementOptions(
    string SelectedEntityId,
    DateTime AsAtDate,
    string DateBasis,
    string AgeingPeriods,
    string Currency,
    bool IncludeOpenDocuments,
    bool IncludePartialPayments,
    bool IncludeCredits,
    bool IncludeZeroBalanceDocuments,
    string GroupBy);
