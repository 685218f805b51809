using Microsoft.Data.Sqlite;
namespace Jalsavo.Persistence.Sqlite;

internal static class EncryptedSqliteConnectionFactory
{
    private static readonly ICompanyFileEncryptionKeyProvider KeyProvider = new CompanyFileEncryptionKeyProvider();

    static EncryptedSqliteConnectionFactory()
    {
        SQLitePCL.Batteries_V2.Init();
    }

    public static SqliteConnection Open(string databasePath)
    {
        var expandedPath = ExpandHome(databasePath);
        var databaseAlreadyExisted = File.Exists(expandedPath);
        var password = KeyProvider.GetPassword(expandedPath);
        try
        {
            // Pooled connections are opened with the derived password, so a wrong key or a
            // plaintext file surfaces here as a SqliteException.
            return OpenEncrypted(expandedPath, password, pooling: true);
        }
        catch (SqliteException) when (databaseAlreadyExisted && CanOpenPlaintext(expandedPath))
        {
            MigratePlaintextDatabase(expandedPath, password);
            return OpenEncrypted(expandedPath, password, pooling: true);
        }
    }

    /// <summary>
    /// Closes the pooled connections to one company file, which releases its file handles.
    /// </summary>
    public static void ClearPool(string databasePath)
    {
        var expandedPath = ExpandHome(databasePath);
        using var connection = new SqliteConnection(EncryptedConnectionString(expandedPath, KeyProvider.GetPassword(expandedPath), pooling: true));
        SqliteConnection.ClearPool(connection);
    }

    private static string EncryptedConnectionString(string databasePath, string password, bool pooling) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = pooling,
            Password = password
        }.ToString();

    private static SqliteConnection OpenEncrypted(string databasePath, string password, bool pooling)
    {
        var connection = new SqliteConnection(EncryptedConnectionString(databasePath, password, pooling));
        connection.Open();
        EnsureSqlCipher(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "pragma foreign_keys = on;";
        command.ExecuteNonQuery();
        return connection;
    }

    private static bool CanOpenPlaintext(string databasePath)
    {
        try
        {
            using var connection = OpenPlaintext(databasePath);
            using var command = connection.CreateCommand();
            command.CommandText = "select count(*) from sqlite_master;";
            command.ExecuteScalar();
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static void MigratePlaintextDatabase(string databasePath, string password)
    {
        // A unique temporary name beside the database keeps the copy on the same volume, so the
        // final move does not cross devices.
        var temporaryPath = $"{databasePath}.encrypted-{Guid.NewGuid():N}.tmp";
        try
        {
            // The copy is encrypted in place by rekeying it, so the plaintext original stays
            // untouched until the encrypted copy has been verified.
            File.Copy(databasePath, temporaryPath);
            // Pages still in the write-ahead log go with the copy, so none are lost.
            if (File.Exists(databasePath + "-wal")) File.Copy(databasePath + "-wal", temporaryPath + "-wal");
            using var plaintext = OpenPlaintext(temporaryPath);
            // Rekey refuses a database in WAL mode, so the copy is switched to a rollback journal first.
            ExecuteNonQuery(plaintext, "pragma journal_mode = delete;");
            // The password is quoted by SQLite itself because pragma takes no bound parameters.
            ExecuteNonQuery(plaintext, $"pragma rekey = {QuoteSqlLiteral(plaintext, password)};");
        }
        catch
        {
            // A failed rekey leaves no half-written temporary database or its -wal and -shm
            // companions behind.
            TryDeleteDatabaseFiles(temporaryPath);
            throw;
        }

        // The encrypted copy is reopened with its key and read before the plaintext file is
        // removed, so an unreadable copy never replaces it. Pooling is off so no handle stays open
        // on the temporary path before the move.
        using (var encrypted = OpenEncrypted(temporaryPath, password, pooling: false))
        using (var command = encrypted.CreateCommand())
        {
            command.CommandText = "select count(*) from sqlite_master;";
            command.ExecuteScalar();
        }

        // The original and its journal files are deleted before the move because File.Move does
        // not overwrite an existing target.
        TryDeleteDatabaseFiles(databasePath);
        File.Move(temporaryPath, databasePath);
    }

    private static SqliteConnection OpenPlaintext(string databasePath)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    private static void EnsureSqlCipher(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "pragma cipher;";
        // A provider without the cipher library ignores the key and names no cipher, so this
        // check stops the file being used unencrypted.
        if (string.IsNullOrWhiteSpace(command.ExecuteScalar()?.ToString()))
        {
            throw new InvalidOperationException("The native SQLite provider does not support company file encryption.");
        }
    }

    private static string QuoteSqlLiteral(SqliteConnection connection, string value)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "select quote($value);";
        command.Parameters.AddWithValue("$value", value);
        return command.ExecuteScalar()?.ToString() ?? throw new InvalidOperationException("Could not quote SQLite literal.");
    }

    private static void ExecuteNonQuery(SqliteConnection connection, string commandText)
    {
        using var command = connection.CreateCommand();
        command.CommandText = commandText;
        command.ExecuteNonQuery();
    }

    private static string ExpandHome(string path)
    {
        if (!path.StartsWith("~/", StringComparison.Ordinal) && path != "~")
        {
            return path;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only "~" and "~/..." are expanded; "~user" forms and other paths pass through unchanged.
        return path == "~" ? home : Path.Combine(home, path[2..]);
    }

    private static void TryDeleteDatabaseFiles(string path)
    {
        TryDelete(path);
        TryDelete(path + "-wal");
        TryDelete(path + "-shm");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
