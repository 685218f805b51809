/*
 * Supplies the password for encrypted local company-file databases, loading it once per provider
 * instance and caching it. The raw secret comes from the JALSAVO_COMPANY_FILE_KEY environment
 * variable when that is set. Otherwise it comes from the macOS keychain through the `security`
 * tool, for databases outside the temp folder. Failing both, it comes from a key file under the
 * user's application-data folder, created on first use. Whichever secret is found is stretched
 * with PBKDF2 into a Base64 password, so the same secret always yields the same password.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Persistence.Sqlite;

internal sealed class CompanyFileEncryptionKeyProvider : ICompanyFileEncryptionKeyProvider
{
    private const string EnvironmentKeyName = "JALSAVO_COMPANY_FILE_KEY";
    private const string KeyId = "local-company-file-master";
    private const string KeychainService = "Jalsavo Local Company Files";
    private readonly object _passwordLock = new();
    /// <summary>
    /// Set once under _passwordLock; GetPassword reads it without the lock on the fast path.
    /// </summary>
    private string? _cachedPassword;

    public string GetPassword(string databasePath)
    {
        if (_cachedPassword is { Length: > 0 } cachedPassword)
        {
            return cachedPassword;
        }

        lock (_passwordLock)
        {
            // Rechecks under the lock so concurrent first calls load only once. The first caller's
            // databasePath decides the source, and every later call gets that cached password
            // whatever path it passes.
            return _cachedPassword ??= LoadPassword(databasePath);
        }
    }

    private static string LoadPassword(string databasePath)
    {
        var environmentKey = Environment.GetEnvironmentVariable(EnvironmentKeyName);
        // A whitespace-only value counts as unset, and a set value is trimmed so surrounding
        // whitespace does not change the derived password.
        if (!string.IsNullOrWhiteSpace(environmentKey))
        {
            return DerivePassword(environmentKey.Trim());
        }

        var keychainSecret = ShouldUseMacKeychain(databasePath)
            ? TryReadOrCreateMacKeychainSecret()
            : null;
        // The key file is used when not on macOS, when the database is under the temp folder, or
        // when the keychain could neither return nor store a secret.
        keychainSecret ??= ReadOrCreateLocalProtectedKey();

        return DerivePassword(keychainSecret);
    }

    private static string? TryReadOrCreateMacKeychainSecret()
    {
        // With -w the tool prints only the stored password. A nonzero exit, as when no such item
        // exists, gives null, and the code falls through to creating a new secret.
        var existing = RunSecurity("find-generic-password", "-a", KeyId, "-s", KeychainService, "-w");
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing.Trim();
        }

        var secret = NewSecret();
        // The new secret is returned only if the keychain accepted it; otherwise null sends
        // LoadPassword to the key file instead.
        return RunSecurity(
            "add-generic-password",
            "-a",
            KeyId,
            "-s",
            KeychainService,
            "-w",
            secret) is null
            ? null
            : secret;
    }

    private static bool ShouldUseMacKeychain(string databasePath)
    {
        return OperatingSystem.IsMacOS() && !IsUnderTempPath(databasePath);
    }

    private static bool IsUnderTempPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var tempPath = Path.GetFullPath(Path.GetTempPath());
        // This is an ordinal prefix match on normalised full paths, so a database in the temp
        // folder or any folder below it gets a file key rather than a keychain item.
        return fullPath.StartsWith(tempPath, StringComparison.Ordinal);
    }

    private static string? RunSecurity(params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "security",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return null;
            }

            var output = process.StandardOutput.ReadToEnd();
            // If the tool has not exited after five seconds, reading ExitCode throws, and the
            // catch turns that into null like any failed run.
            process.WaitForExit(5000);
            return process.ExitCode == 0 ? output : null;
        }
        catch
        {
            // Any failure, including the tool being absent, is reported as null so callers fall
            // back to the key file.
            return null;
        }
    }

    private static string ReadOrCreateLocalProtectedKey()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jalsavo",
            "CompanyFileKeys");
        Directory.CreateDirectory(root);
        // The directory is restricted before the key file is written into it.
        TryRestrictDirectory(root);

        var keyPath = Path.Combine(root, "local-company-file-master.key");
        if (File.Exists(keyPath))
        {
            // An existing key file is reused as is, trimmed, so the same secret and password come
            // back on every run.
            return File.ReadAllText(keyPath, Encoding.UTF8).Trim();
        }

        var secret = NewSecret();
        File.WriteAllText(keyPath, secret, Encoding.UTF8);
        TryRestrictFile(keyPath);
        return secret;
    }

    private static string DerivePassword(string rawKey)
    {
        var keyBytes = Encoding.UTF8.GetBytes(rawKey);
        // The salt, iteration count, hash and length are fixed, so the derivation is
        // deterministic; changing any of them changes the password derived from the same secret.
        var salt = Encoding.UTF8.GetBytes("Jalsavo:local-company-file:v1");
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            keyBytes,
            salt,
            210_000,
            HashAlgorithmName.SHA256,
            32);

        return Convert.ToBase64String(derived);
    }

    private static string NewSecret()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes encode to a 44-character Base64 string (4 × ceil(32 / 3)).
        return Convert.ToBase64String(bytes);
    }

    private static void TryRestrictDirectory(string path)
    {
        // No permission change is attempted on Windows.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Owner read, write and execute (0700); execute is needed to traverse the directory.
        TryChmod(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void TryRestrictFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Owner read and write only (0600).
        TryChmod(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private static void TryChmod(string path, UnixFileMode mode)
    {
        try
        {
            // On any other non-Windows platform nothing is changed.
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD())
            {
                File.SetUnixFileMode(path, mode);
            }
        }
        catch
        {
            // The key remains local to the user profile. Some filesystems do
            // not expose mutable Unix permission bits.
        }
    }
}
