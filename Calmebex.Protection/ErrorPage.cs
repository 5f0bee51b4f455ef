/*
 * Classifies a dumped Chromium page by the network error codes in its text. Known codes are tried
 * in array order, so the first match in Codes decides, not the first code in the page. Any other
 * ERR_ code is returned as Unclassified with that code as the detail.
 */
using System.Text.RegularExpressions;

namespace Calmebex.Protection;

/// <summary>Reads the page a Chromium browser dumped: the network error code decides.</summary>
public static partial class ErrorPage
{
    public enum Kind { Empty, BlockedByPolicy, ProxyFailed, DnsUnresolvable, Unclassified }

    /// <summary>
    /// A page holding both ERR_BLOCKED_BY_ADMINISTRATOR and ERR_NAME_NOT_RESOLVED is classed
    /// BlockedByPolicy, because that entry comes first.
    /// </summary>
    private static readonly (string Code, Kind Kind)[] Codes =
    [
        ("ERR_BLOCKED_BY_ADMINISTRATOR", Kind.BlockedByPolicy),
        ("ERR_PROXY_CONNECTION_FAILED", Kind.ProxyFailed),
        ("ERR_TUNNEL_CONNECTION_FAILED", Kind.ProxyFailed),
        ("ERR_NAME_NOT_RESOLVED", Kind.DnsUnresolvable),
    ];

    [GeneratedRegex("ERR_[A-Z_]+", RegexOptions.CultureInvariant)]
    private static partial Regex AnyCode();

    public static (Kind Kind, string Detail) Classify(string? dom)
    {
        // Null, empty or whitespace-only output is Empty, not Unclassified.
        if (string.IsNullOrWhiteSpace(dom))
        {
            return (Kind.Empty, "sem saída do navegador");
        }

        foreach (var (code, kind) in Codes)
        {
            if (dom.Contains(code, StringComparison.Ordinal))
            {
                return (kind, code);
            }
        }

        // Takes the first run of ERR_ plus capitals and underscores, for example
        // ERR_CONNECTION_REFUSED.
        var other = AnyCode().Match(dom);
        return (Kind.Unclassified, other.Success ? other.Value : "página sem código de erro");
    }
}
