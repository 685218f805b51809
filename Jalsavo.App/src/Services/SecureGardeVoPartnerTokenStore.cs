/*
 * Stores GardeVo partner token sets as encrypted files, one per local organisation, under a single
 * directory. GetAsync, SaveAsync and ClearAsync each hold a one-slot semaphore, so on one instance
 * reads, writes and deletes never overlap. Saving turns the tokens into JSON, encrypts them with
 * AES-GCM using a 32-byte master key and the organisation id as associated data, then moves a
 * temporary file over the target, and reading reverses those steps. The master key comes from the
 * constructor, else the macOS Keychain through the security tool, else a base64 fallback file, and
 * is cached after first use.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalsavo.Integration.GardeVo;

namespace Jalsavo.App.Services;

// Security rationale:
// Access tokens are short-lived, but GardeVo refresh tokens can survive restarts.
// On macOS we keep a random 256-bit local master key in the login Keychain and encrypt
// per-Jalsavo-organisation token files with AES-GCM. If Keychain is unavailable in a
// headless/test environment, the fallback key is stored with user-only file permissions.
// Encrypted files are written atomically, and authentication-tag failure throws
// instead of silently using tampered data.
public sealed class SecureGardeVoPartnerTokenStore : IGardeVoPartnerTokenStore
{
    private const string KeychainService = "Jalsavo GardeVo Partner Tokens";
    private const string KeychainAccount = "gardevo-partner-token-master";
    /// <summary>
    /// First byte of every encrypted record; Unprotect rejects any other value, so a changed layout
    /// needs a new value.
    /// </summary>
    private const byte FormatVersion = 1;
    private readonly string _directory;
    /// <summary>
    /// Protect and Unprotect run only inside this gate, so the lazy key load in GetMasterKey is
    /// also serialised.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first GetMasterKey call unless supplied; after that the same key is reused
    /// for every file.
    /// </summary>
    private byte[]? _masterKey;

    public SecureGardeVoPartnerTokenStore(
        string? directory = null,
        byte[]? masterKey = null)
    {
        // Null means the key is loaded lazily; any non-null length other than 32 is rejected
        // before anything else happens.
        if (masterKey is not null && masterKey.Length != 32)
        {
            throw new ArgumentException(
                "The GardeVo token-store master key must be 32 bytes.",
                nameof(masterKey));
        }

        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jalsavo",
            "GardeVoPartnerTokens");
        // Cloned so later changes to the caller's array do not alter the key.
        _masterKey = masterKey is null ? null : (byte[])masterKey.Clone();
    }

    public async Task<GardeVoPartnerTokenSet?> GetAsync(
        Guid localOrganisationId,
        CancellationToken cancellationToken)
    {
        ValidateLocalOrganisationId(localOrganisationId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var path = TokenPath(localOrganisationId);
            // A missing file means nothing was saved or it was cleared, so null is returned
            // instead of an exception.
            if (!File.Exists(path)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            // Throws on a wrong key, a wrong organisation or changed bytes; the exception reaches
            // the caller.
            var plaintext = Unprotect(protectedBytes, localOrganisationId);
            // A stored JSON null would deserialise to null, which is treated as a corrupt record.
            return JsonSerializer.Deserialize<GardeVoPartnerTokenSet>(plaintext) ??
                throw new InvalidDataException("The stored GardeVo token record is empty.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        Guid localOrganisationId,
        GardeVoPartnerTokenSet tokens,
        CancellationToken cancellationToken)
    {
        ValidateLocalOrganisationId(localOrganisationId);
        ArgumentNullException.ThrowIfNull(tokens);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureRestrictedDirectory();
            var path = TokenPath(localOrganisationId);
            // Random suffix in the same directory, for example "<id>.<32 hex digits>.tmp", so two
            // saves never share a temporary name.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(tokens);
            try
            {
                await File.WriteAllBytesAsync(
                    temporaryPath,
                    Protect(plaintext, localOrganisationId),
                    cancellationToken);
                // Permissions are narrowed before the move so the final name never shows default
                // permissions; they are set again on the moved file.
                RestrictFile(temporaryPath);
                File.Move(temporaryPath, path, overwrite: true);
                RestrictFile(path);
            }
            finally
            {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing; after a failure it removes the partial file.
                File.Delete(temporaryPath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(Guid localOrganisationId, CancellationToken cancellationToken)
    {
        ValidateLocalOrganisationId(localOrganisationId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // File.Delete does not throw for a missing file, so clearing an organisation with no
            // tokens succeeds.
            File.Delete(TokenPath(localOrganisationId));
        }
        finally
        {
            _gate.Release();
        }
    }

    private byte[] Protect(byte[] plaintext, Guid localOrganisationId)
    {
        // A fresh random 12-byte nonce for each encryption, needed because one key encrypts every
        // file.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16]; // AES-GCM's conventional 128-bit authentication tag length.
        var ciphertext = new byte[plaintext.Length];
        using var gcm = new AesGcm(GetMasterKey(), tag.Length);
        // Bind the encrypted token to its organisation via the AAD. Copying a file to
        // another organisation's slot therefore fails AES-GCM authentication on decrypt.
        gcm.Encrypt(nonce, plaintext, ciphertext, tag, localOrganisationId.ToByteArray());
        // Layout is 1 version byte, 12 nonce bytes, 16 tag bytes, then ciphertext as long as the
        // plaintext; 200 bytes of JSON give a 229-byte record.
        var output = new List<byte> { FormatVersion };
        output.AddRange(nonce);
        output.AddRange(tag);
        output.AddRange(ciphertext);
        return output.ToArray();
    }

    private byte[] Unprotect(byte[] protectedBytes, Guid localOrganisationId)
    {
        // A record needs at least 30 bytes: 29 header bytes plus one ciphertext byte, so a 29-byte
        // record is rejected here.
        if (protectedBytes.Length <= 1 + 12 + 16 || protectedBytes[0] != FormatVersion)
        {
            throw new InvalidDataException("The stored GardeVo token record has an unsupported format.");
        }
        var nonce = protectedBytes.AsSpan(1, 12);
        var tag = protectedBytes.AsSpan(13, 16);
        // Offset 29 is 1 + 12 + 16.
        var ciphertext = protectedBytes.AsSpan(29);
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(GetMasterKey(), tag.Length);
        // Reject ciphertext moved from another organisation or modified on disk.
        gcm.Decrypt(nonce, ciphertext, tag, plaintext, localOrganisationId.ToByteArray());
        return plaintext;
    }

    private byte[] GetMasterKey()
    {
        if (_masterKey is not null) return _masterKey;
        var encoded = OperatingSystem.IsMacOS() ? ReadMacKeychainValue() : null;
        // An empty or failed Keychain read falls back to the file key, which is then copied into
        // the Keychain so later runs find it there; a failed copy is ignored.
        if (string.IsNullOrWhiteSpace(encoded))
        {
            encoded = ReadOrCreateRestrictedFallbackKey();
            if (OperatingSystem.IsMacOS())
            {
                TryWriteMacKeychainValue(encoded);
            }
        }
        // A fallback file that is not valid base64 makes this throw FormatException.
        _masterKey = Convert.FromBase64String(encoded);
        return _masterKey;
    }

    private string ReadOrCreateRestrictedFallbackKey()
    {
        EnsureRestrictedDirectory();
        var path = Path.Combine(_directory, ".master-key");
        // Trim drops surrounding whitespace such as a trailing newline added by hand.
        if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8).Trim();
        var encoded = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, encoded, Encoding.UTF8);
        RestrictFile(path);
        return encoded;
    }

    private static string? ReadMacKeychainValue() =>
        RunSecurity(["find-generic-password", "-a", KeychainAccount, "-s", KeychainService, "-w"]);

    private static void TryWriteMacKeychainValue(string value)
    {
        RunSecurity([
            "add-generic-password", "-U", "-a", KeychainAccount,
            "-s", KeychainService, "-w", value
        ]);
    }

    /// <summary>
    /// Arguments go through ArgumentList, not a shell string; trimmed stdout is returned on exit
    /// code 0, and null on any other code or exception, so callers treat every failure as no value.
    /// </summary>
    private static string? RunSecurity(IReadOnlyList<string> arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "security",
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo);
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEnd();
            // Waits at most five seconds; reading ExitCode of a process that is still running
            // throws, which the catch turns into null.
            process.WaitForExit(5000);
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private void EnsureRestrictedDirectory()
    {
        Directory.CreateDirectory(_directory);
        if (!OperatingSystem.IsWindows())
        {
            // Owner read, write and execute only; execute is needed to open files inside the
            // directory.
            TrySetMode(_directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    private static void RestrictFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Owner read and write only.
            TrySetMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private static void TrySetMode(string path, UnixFileMode mode)
    {
        // Repeated here so direct calls on Windows also skip the chmod.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (PlatformNotSupportedException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // Mounted/network filesystems may reject chmod; the caller still owns the file.
        }
    }

    private string TokenPath(Guid localOrganisationId) =>
        Path.Combine(_directory, $"{localOrganisationId:N}.tokens");

    private static void ValidateLocalOrganisationId(Guid localOrganisationId)
    {
        // The empty Guid is rejected before any file or key access.
        if (localOrganisationId == Guid.Empty)
        {
            throw new ArgumentException(
                "A local Jalsavo organisation ID is required.",
                nameof(localOrganisationId));
        }
    }
}
