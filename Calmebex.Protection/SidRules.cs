/*
 * Accepts only SIDs of the form S-1-5-21 followed by exactly four numeric parts; null fails.
 */
using System.Text.RegularExpressions;

namespace Calmebex.Protection;

public static partial class SidRules
{
    [GeneratedRegex(@"^S-1-5-21-\d+-\d+-\d+-\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
    public static bool IsValid(string? sid) => sid is not null && Pattern().IsMatch(sid);
}
