/*
 * Turns a snapshot of configured blocking layers into a protection level and a Portuguese list of
 * missing or outdated layers. Evaluate walks the layers in a fixed order: hosts file, Windows
 * automatic proxy, then secure DNS, PAC and native blocklist for each of the three Chromium
 * browsers, then secure DNS and native blocklist for Firefox. Each layer found raises a present
 * count, and each gap adds a message. A read error yields Unknown. Nothing present yields
 * Inactive, no gaps yields Active, and anything else yields Partial.
 */
namespace Calmebex.Core;

public sealed record BrowserLayer(Browser Browser, bool PolicyKeyPresent, bool DohDisabled, bool PacApplied, int NativeBlocklistEntries);

/// <summary>Present layers observed in the machine configuration. Never truth about a remote site.</summary>
public sealed record ProtectionSnapshot(
    DateTimeOffset ReadAt,
    int HostsEntries,
    bool WinInetPacApplied,
    IReadOnlyList<BrowserLayer> Browsers,
    int ListDomainCount,
    int IgnoredTerms,
    string? ReadError = null,
    DateTimeOffset? EnabledAt = null,
    CommitmentLock? Lock = null)
{
    /// <summary>The policy array cannot hold more patterns than this.</summary>
    public const int BrowserPolicyLimit = 1000;

    /// <summary>Native blocklist entries a fully present layer holds, bounded by the policy array.</summary>
    public int NativeBlocklistCapacity => Math.Min(ListDomainCount, BrowserPolicyLimit);

    /// <summary>
    /// Setting ReadError is enough for Evaluate to return Unknown, whatever the zeroed fields say.
    /// </summary>
    public static ProtectionSnapshot Unreadable(DateTimeOffset at, string error) =>
        new(at, 0, false, [], 0, 0, error, null, null);
}

public sealed record ProtectionAssessment(
    ProtectionLevel Level,
    IReadOnlyList<string> MissingLayers);

/// <summary>Pure policy: present state must not be labelled protection against third-party services.</summary>
public static class ProtectionEvaluator
{
    private static readonly Browser[] Chromium = [Browser.Chrome, Browser.Edge, Browser.Brave];

    public static ProtectionAssessment Evaluate(ProtectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.ReadError is not null)
        {
            return new ProtectionAssessment(ProtectionLevel.Unknown, []);
        }

        var missing = new List<string>();
        var present = 0;

        // The hosts file holds two entries per listed domain; fewer means the list is out of date.
        var hostsTarget = snapshot.ListDomainCount * 2;
        // Example: with 250 listed domains the target is 500, so 300 entries count as present but
        // are also reported as outdated with 150 of 250 domains. With a zero domain count, any
        // positive entry count is complete.
        if (snapshot.HostsEntries <= 0)
        {
            missing.Add("Arquivo hosts");
        }
        else if (snapshot.HostsEntries < hostsTarget)
        {
            present++;
            missing.Add($"Arquivo hosts: lista desatualizada ({snapshot.HostsEntries / 2} de {snapshot.ListDomainCount} domínios)");
        }
        else
        {
            present++;
        }

        if (snapshot.WinInetPacApplied)
        {
            present++;
        }
        else
        {
            missing.Add("Proxy automático do Windows");
        }

        foreach (var browser in Chromium)
        {
            // A browser missing from the snapshot gives a null layer, so each of its checks fails
            // and adds a gap.
            var layer = snapshot.Browsers.FirstOrDefault(b => b.Browser == browser);
            var label = Names.Of(browser);

            if (layer?.DohDisabled == true)
            {
                present++;
            }
            else
            {
                missing.Add($"{label}: DNS seguro desligado");
            }

            if (layer?.PacApplied == true)
            {
                present++;
            }
            else
            {
                missing.Add($"{label}: lista completa (PAC)");
            }

            CheckNative(layer, label, snapshot.NativeBlocklistCapacity, missing, ref present);
        }

        var firefox = snapshot.Browsers.FirstOrDefault(b => b.Browser == Browser.Firefox);
        if (firefox?.DohDisabled == true)
        {
            present++;
        }
        else
        {
            missing.Add("Firefox: DNS seguro desligado");
        }

        CheckNative(firefox, "Firefox", snapshot.NativeBlocklistCapacity, missing, ref present);

        // An outdated layer adds to both present and missing, so it alone keeps the level at
        // Partial rather than Active.
        var level = present == 0 ? ProtectionLevel.Inactive
            : missing.Count == 0 ? ProtectionLevel.Active
            : ProtectionLevel.Partial;
        // Inactive deliberately shows no gap list, only the level.
        IReadOnlyList<string> disclosed = level == ProtectionLevel.Inactive ? Array.Empty<string>() : missing;
        return new ProtectionAssessment(level, disclosed);
    }

    private static void CheckNative(BrowserLayer? layer, string name, int capacity, List<string> missing, ref int present)
    {
        var entries = layer?.NativeBlocklistEntries ?? 0;
        if (entries <= 0)
        {
            missing.Add($"{name}: bloqueio nativo");
            return;
        }

        present++;
        // Capacity is capped by the policy limit. With 1500 listed domains the capacity is 1000,
        // so 1000 entries are complete and 999 are reported as outdated.
        if (entries < capacity)
        {
            missing.Add($"{name}: bloqueio nativo desatualizado ({entries} de {capacity})");
        }
    }
}

public static class Names
{
    public static string Of(Browser browser) => browser switch
    {
        Browser.Chrome => "Chrome",
        Browser.Edge => "Edge",
        Browser.Brave => "Brave",
        Browser.Firefox => "Firefox",
        _ => browser.ToString(),
    };
}
