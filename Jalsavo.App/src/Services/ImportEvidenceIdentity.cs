/*
 * Derives stable identifiers from text: a lowercase hex SHA-256 of the UTF-8 bytes, and a Guid
 * built from the first 16 bytes of that same hash, so equal strings always give equal ids.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.App.Services;

public static class ImportEvidenceIdentity
{
    public static string Sha256(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static Guid DeterministicGuid(string value)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(value), hash);
        return new Guid(hash[..16]);
    }
}
