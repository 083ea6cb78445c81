using System.Security.Cryptography;

namespace Brararia.Launcher.Core;

/// <summary>The update channel's MD5 text form.</summary>
public static class LegacyHash
{
    /// <summary>True for 32 hex digits, either case.</summary>
    public static bool IsValid(string? value) => value is { Length: 32 } && value.All(Uri.IsHexDigit);
}

/// <summary>SHA-256 in the lower-case hex form the signed lists use.</summary>
public static class Sha256
{
    public static string Bytes(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));
}
