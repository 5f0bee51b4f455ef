using System.Globalization;
using System.Text;

namespace Calmebex.Core;

/// <summary>First-run profile rules. The name is optional and stays on the selected device.</summary>
public static class ProfileRules
{
    /// <summary>The first-run guidance once completed at this version should not come back.</summary>
    public const int IntroVersion = 1;

    /// <summary>Maximum stored length, counted in characters rather than bytes of UTF-8.</summary>
    public const int MaxNameLength = 40;

    /// <summary>True when the stored guidance version predates the current one. A blank profile counts as unseen.</summary>
    public static bool ShouldShowIntroduction(int completedVersion) => completedVersion < IntroVersion;

    /// <summary>
    /// Applies the rules the screen relies on: control and format characters removed,
    /// whitespace runs collapsed, trimmed, capped at <see cref="MaxNameLength"/> characters.
    /// An empty result means "not provided", never an error.
    /// </summary>
    public static string NormalizeName(string? value)
    {
        // Null, empty and whitespace-only input all give the empty "not provided" result.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var collapsed = new StringBuilder(value.Length);
        var pendingSpace = false;
        // Runes are walked instead of chars so surrogate pairs are never split, here or at the
        // length cap.
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                // pendingSpace resets only on a kept character. Whitespace separated only by
                // dropped control or format characters therefore still collapses to one space.
                if (!pendingSpace)
                {
                    collapsed.Append(' ');
                }

                pendingSpace = true;
                continue;
            }

            switch (Rune.GetUnicodeCategory(rune))
            {
                // Control and format characters (bidirectional marks and overrides among them)
                // are dropped. Everything else is kept as provided.
                case UnicodeCategory.Control
                    or UnicodeCategory.Format:
                    break;
                default:
                    collapsed.Append(rune.ToString());
                    pendingSpace = false;
                    break;
            }
        }

        // Trimming removes the single leading or trailing space that collapsing can leave.
        var trimmed = collapsed.ToString().Trim();
        var bounded = new StringBuilder();
        var kept = 0;
        foreach (var rune in trimmed.EnumerateRunes())
        {
            // The cap counts runes, so 45 letters keep 40, and an emoji counts once even though it
            // is two UTF-16 chars.
            if (kept == MaxNameLength)
            {
                break;
            }

            bounded.Append(rune.ToString());
            kept++;
        }

        // The cut can land right after a space, so trailing space is trimmed again. The result can
        // then be shorter than 40.
        return bounded.ToString().TrimEnd();
    }

    /// <summary>Number of characters, used to show how much room is left. Combining effects are out of scope.</summary>
    public static int CountCharacters(string value) => value.EnumerateRunes().Count();
}
