/*
 * Prepares account-standing data for display. Normalize replaces any response with no active
 * strikes by a new one built from zero and nulls; otherwise it keeps the response and cleans only
 * its note through CleanNote. CleanNote turns each run of whitespace or control characters into
 * one space, drops direction-formatting marks and byte-order marks, and caps the text at
 * MaxNoteLength characters. ShownStrikeDate prefers the first strike date and falls back to the
 * latest.
 */
namespace Brararia.Launcher.Core
{
    public static class AccountStandingPolicy
    {
        public const int MaxNoteLength = 300;

        public static AccountStandingResponse Normalize(
            AccountStandingResponse standing)
        {
            ArgumentNullException.ThrowIfNull(standing);
            return standing.ActiveStrikes <= 0
                ? new AccountStandingResponse(0, null, null, null)
                : standing with { Note = CleanNote(standing.Note) };
        }

        public static DateTimeOffset? ShownStrikeDate(
            AccountStandingResponse standing)
        {
            return standing.FirstStrikeUtc ?? standing.LatestStrikeUtc;
        }

        public static string? CleanNote(string? note)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                return null;
            }

            var builder = new System.Text.StringBuilder(
                Math.Min(note.Length, MaxNoteLength));
            var pendingSpace = false;
            foreach (var character in note)
            {
                if (char.IsControl(character) || char.IsWhiteSpace(character))
                {
                    // Setting the flag only when text already exists drops leading whitespace, and
                    // since the space is written only before a later visible character, trailing
                    // whitespace never appears.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (character is >= '\u2066' and <= '\u2069'
                    or >= '\u202a' and <= '\u202e'
                    or '\u200e' or '\u200f' or '\ufeff')
                {
                    continue;
                }

                if (pendingSpace)
                {
                    // With 299 characters kept, a space would fill the cap and leave no room for
                    // the next character, so the loop stops rather than end on a space.
                    if (builder.Length + 1 >= MaxNoteLength)
                    {
                        break;
                    }

                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(character);
                if (builder.Length >= MaxNoteLength)
                {
                    break;
                }
            }

            // A surrogate pair may finish exactly at the cap with its low half
            // still pending. Never split it or display an invalid character.
            if (builder.Length > 0 && char.IsHighSurrogate(
                    builder[builder.Length - 1]))
            {
                builder.Length--;
            }

            return builder.Length == 0 ? null : builder.ToString();
        }
    }
}
