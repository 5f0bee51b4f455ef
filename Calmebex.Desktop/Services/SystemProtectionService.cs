/*
 * Reports which blocking layers are in place and asks the elevated broker for changes. ReadAsync
 * builds a snapshot on the thread pool from four sources: the hosts file block, policy registry
 * keys for each browser, the user's AutoConfigURL, and the broker's state and lock files. RunAsync
 * starts the broker executable with the action's verb and waits for it to exit. It then pairs the
 * exit code with the result file, but only when that file was written after the start. The domain
 * list comes from SignedBlocklist.ReadBest over the shipped data files. When those files are
 * missing, an empty list is used.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Calmebex.Core;
using Calmebex.Protection;

namespace Calmebex.Desktop.Services;

/// <summary>
/// Lê o que o broker deixou na máquina e pede mudanças a ele, elevado pelo UAC.
/// </summary>
public sealed class SystemProtectionService : IProtectionService
{
    /// <summary>ERROR_CANCELLED: the UAC prompt was refused.</summary>
    private const int ElevationRefused = 1223;

    /// <summary>
    /// These three browsers are read with the same policy value names in one loop; Firefox uses
    /// other keys and is read on its own.
    /// </summary>
    private static readonly Browser[] Chromium = [Browser.Chrome, Browser.Edge, Browser.Brave];
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    private readonly ProtectionLayout _layout;
    private readonly IRegistry _registry;

    /// <summary>
    /// Production layout and the real registry; the other constructor lets tests pass a temporary
    /// layout and a fake registry.
    /// </summary>
    public SystemProtectionService()
        : this(ProtectionLayout.Production(), new WindowsRegistry())
    {
    }

    public SystemProtectionService(ProtectionLayout layout, IRegistry registry)
    {
        _layout = layout;
        _registry = registry;
    }

    /// <summary>
    /// Reads the list again on every access; nothing is cached.
    /// </summary>
    public IReadOnlyList<string> Domains => List().Domains;

    /// <summary>
    /// Task.Run keeps the registry and file reads off the calling thread.
    /// </summary>
    public Task<ProtectionSnapshot> ReadAsync() => Task.Run(Read);

    public async Task<ProtectionOperationResult> RunAsync(BrokerAction action)
    {
        // Every action that is not Enable or Disable maps to extend.
        var verb = action switch
        {
            BrokerAction.Enable => "enable",
            BrokerAction.Disable => "disable",
            _ => "extend",
        };
        // The runas verb needs UseShellExecute and brings up the UAC prompt; the current user's
        // SID goes on the command line with every verb.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Calmebex.ProtectionBroker.exe"))
        {
            Arguments = $"{verb} --user-sid {_layout.CurrentUserSid}",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // Taken before the start so that a result left by an earlier run has an older FinishedAt
        // and is ignored.
        var startedAt = DateTimeOffset.Now;
        try
        {
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("O componente de proteção não iniciou.");
            await process.WaitForExitAsync();
            var code = (BrokerExitCode)process.ExitCode;
            // Only a result written by this run is read; an older one belongs to another operation.
            var result = BrokerResult.Read(_layout.LastResultFile);
            return result is not null && result.FinishedAt >= startedAt
                ? new ProtectionOperationResult(code, result.Report, result.Message)
                : new ProtectionOperationResult(code, null, null);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ElevationRefused)
        {
            // Refusing the UAC prompt makes Process.Start throw; that case becomes a normal result
            // instead of an exception.
            return new ProtectionOperationResult(BrokerExitCode.ElevationCancelled, null, null);
        }
    }

    /// <summary>
    /// Verifies against the domain list as read now, with the fingerprint the caller supplies.
    /// </summary>
    public Task<VerificationResult> VerifyAsync(string fingerprint) => new BlockingVerifier().VerifyAsync(Domains, fingerprint);

    public IReadOnlyList<RunningBrowser> BrowsersStartedBefore(DateTimeOffset moment) => RunningBrowsers.StartedBefore(moment);

    private Blocklist List()
    {
        try
        {
            return SignedBlocklist.ReadBest(_layout, Path.Combine(Data, "sites.txt"), Path.Combine(Data, "terms.txt"));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // Missing files give an empty list with zero ignored terms, so the snapshot shows 0
            // domains instead of failing; other exceptions still propagate.
            return new Blocklist([], [], 0);
        }
    }

    private ProtectionSnapshot Read()
    {
        var list = List();
        var browsers = new List<BrowserLayer>();
        foreach (var browser in Chromium)
        {
            var key = _layout.BrowserKey(browser);
            // The layer flags per browser: the policy key exists, DoH mode equals the project's
            // own mode, ProxySettings are the project's, and the count of its own URLBlocklist
            // entries.
            browsers.Add(new BrowserLayer(browser, _registry.KeyExists(key),
                _registry.GetValue(key, "DnsOverHttpsMode") as string == Marks.OwnDohMode,
                Pac.IsOwnProxySettings(_registry.GetValue(key, "ProxySettings")),
                OwnEntries(key + @"\URLBlocklist")));
        }

        var firefox = _layout.BrowserKey(Browser.Firefox);
        // For Firefox the DoH flag means DNSOverHTTPS Enabled is a DWORD 0; `is 0` matches only a
        // boxed int, so a string "0" does not count. The proxy flag is always false for Firefox.
        browsers.Add(new BrowserLayer(Browser.Firefox, _registry.KeyExists(firefox),
            _registry.GetValue(firefox + @"\DNSOverHTTPS", "Enabled") is 0, false,
            OwnEntries(firefox + @"\WebsiteFilter\Block")));

        // EnabledAt is null when StateStore has nothing saved.
        return new ProtectionSnapshot(
            DateTimeOffset.Now,
            HostsEntries(),
            Pac.IsOwnAutoConfigUrl(_registry.GetValue(_layout.InternetSettingsKey(_layout.CurrentUserSid), "AutoConfigURL")),
            browsers,
            list.Domains.Count,
            list.IgnoredTerms,
            EnabledAt: new StateStore(_layout).Load()?.EnabledAt,
            Lock: new CommitmentGuard(_layout).Current);
    }

    /// <summary>Entry lines inside the project's block of the hosts file.</summary>
    private int HostsEntries()
    {
        // Lines are trimmed first; the start marker switches counting on and the end marker
        // switches it off, so entries outside the block are never counted.
        var inside = false;
        var entries = 0;
        foreach (var line in TextFiles.Read(_layout.HostsPath).Lines.Select(l => l.Trim()))
        {
            if (line == Marks.HostsStart || line == Marks.HostsEnd)
            {
                inside = line == Marks.HostsStart;
            }
            else if (inside && line.Length > 0 && !line.StartsWith('#'))
            {
                entries++;
            }
        }

        return entries;
    }

    /// <summary>Numbered policy values from 9000 on, the ones the broker writes.</summary>
    private int OwnEntries(string key) => _registry.GetValueNames(key).Count(name =>
        int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index >= Marks.PolicyIndexBase);
}
