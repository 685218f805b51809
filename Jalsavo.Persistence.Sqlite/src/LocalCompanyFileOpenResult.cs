/*
 * Immutable record with value equality, carrying a database path and a creation flag.
 */
using Jalsavo.Domain;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalCompanyFileOpenResult(
    string DatabasePath,
    bool WasCreated);
