using System.Text;
using System.Text.RegularExpressions;
using Calmebex.Core;

namespace Calmebex.Protection;

/// <summary>A lista é do usuário e está no disco: nada nela entra em arquivo de configuração sem passar por aqui.</summary>
public static partial class DomainName
{
    /// <summary>
    /// Each label is 1 to 63 characters and starts and ends with a letter or digit. At least two
    /// labels are required, and the total is at most 253 characters. Only lowercase matches, so
    /// callers lowercase first, and a single label or a trailing dot is rejected.
    /// </summary>
    [GeneratedRegex(@"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool IsValid(string? candidate)
        => !string.IsNullOrEmpty(candidate) && Pattern().IsMatch(candidate);
}

/// <summary>
/// A lista de sites: domínios, um por linha, # comenta. O bloqueio por palavra-chave
/// está desligado, então os termos aqui só são contados.
/// </summary>
public sealed record Blocklist(IReadOnlyList<string> Domains, IReadOnlyList<string> Rejected, int IgnoredTerms)
{
    public static Blocklist Load(string sitesPath, string? termsPath)
    {
        var domains = new List<string>();
        // Duplicates are removed after lowercasing, so Example.com and example.com become one
        // entry. The first occurrence keeps its place in the order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rejected = new List<string>();

        foreach (var raw in ActiveLines(sitesPath))
        {
            var domain = raw.ToLowerInvariant();
            if (!DomainName.IsValid(domain))
            {
                rejected.Add(raw);
                continue;
            }

            if (seen.Add(domain))
            {
                domains.Add(domain);
            }
        }

        // A missing or absent terms file counts as zero terms.
        var terms = termsPath is not null && File.Exists(termsPath) ? ActiveLines(termsPath).Count() : 0;
        return new Blocklist(domains, rejected, terms);
    }

    /// <summary>
    /// Trimming comes before the '#' check, so indented comments are also skipped.
    /// </summary>
    private static IEnumerable<string> ActiveLines(string path)
        => File.ReadLines(path, Encoding.UTF8)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'));
}
