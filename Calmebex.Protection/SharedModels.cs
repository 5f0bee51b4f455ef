/*
 * Immutable records for a saved state snapshot: the DNS-over-HTTPS mode and proxy settings per
 * browser, and the target user SID, auto-config URL, Firefox DoH value, enable time and created
 * keys.
 */
using Calmebex.Core;

namespace Calmebex.Protection;

public sealed record BrowserOriginal(string DnsOverHttpsMode, string ProxySettings);
public sealed record ProtectionState
{
    /// <summary>
    /// Version starts at 1, and Browsers and CreatedKeys start empty unless an initializer supplies
    /// them.
    /// </summary>
    public int Version { get; init; } = 1;
    public string TargetUserSid { get; init; }
    public string OriginalAutoConfigUrl { get; init; }
    public Dictionary<Browser, BrowserOriginal> Browsers { get; init; } = [];
    public int? FirefoxDohEnabled { get; init; }
    public DateTimeOffset? EnabledAt { get; init; }
    public List<string> CreatedKeys { get; init; } = [];
}
