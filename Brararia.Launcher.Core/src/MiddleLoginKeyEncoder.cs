using System.Text;

namespace Brararia.Launcher.Core;

/// <summary>
/// The value the game takes after <c>-UseMiddle -KEY</c>: one command-line token, the same for
/// the same account (and native ticket), read back by the game.
/// </summary>
public static class MiddleLoginKeyEncoder
{
    private const int MaximumAccountLength = 64;

    /// <summary>An account the game can be handed: 1 to 64 characters, none a control or ':'.</summary>
    public static bool IsValidAccount(string? account)
        => account is { Length: > 0 and <= MaximumAccountLength }
           && !account.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == ':');

    public static string Encode(string account) => Token(RequireAccount(account));

    /// <summary>The account with the gateway's native ticket (32 upper-case hex digits).</summary>
    public static string Encode(string account, string nativeTicket)
    {
        if (nativeTicket is not { Length: 32 } || !nativeTicket.All(char.IsAsciiHexDigitUpper))
            throw new ArgumentException("The native ticket must be 32 upper-case hex digits.", nameof(nativeTicket));
        return Token(RequireAccount(account) + ":" + nativeTicket);
    }

    private static string RequireAccount(string account)
        => IsValidAccount(account) ? account : throw new ArgumentException("The account cannot be passed to the game.", nameof(account));

    // Base64url without padding: no character the command line would split or quote.
    private static string Token(string value)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
