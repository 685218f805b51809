/*
 * Declares the SQLite provider's name, a lookup of a password by database path, and enums that
 * classify company-file validation failures and the kinds of local overlay kept for contacts,
 * items and payroll employees.
 */
namespace Jalsavo.Persistence.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;


public sealed class SqlitePersistenceMarker
{
    public string ProviderName => "SQLite";
}

internal interface ICompanyFileEncryptionKeyProvider
{
    string GetPassword(string databasePath);
}

public enum LocalCompanyFileValidationFailureKind
{
    /// <summary>
    /// Being zero, None is the value of any uninitialised field of this enum.
    /// </summary>
    None = 0,
    Missing = 1,
    AccessDenied = 2,
    InvalidFile = 3,
}

public enum LocalContactOverlayType
{
    Note = 0,
    ReviewState = 1,
    EditableFields = 2,
    LocalContact = 3,
}

public enum LocalItemOverlayType
{
    Note = 0,
    ReviewState = 1,
    EditableDefaults = 2,
}

public enum LocalPayrollEmployeeOverlayType
{
    Note = 0,
    ReviewState = 1,
    Draft = 2,
    EditableFields = 3,
}
