using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Calmebex.Core;

namespace Calmebex.Protection;

/// Checks whether the block is in effect by asking each browser what it does with probe addresses.
///
/// Probes execute headless with a fresh profile, so no existing session or cache can influence the conclusion.
public sealed class BlockingVerifier
{
    public const string ProbeLabel = "verificacao-calmebex";

    /// Control host that no policy lists. If the browser reports it as blocked, the browser's result proves nothing.
    public const string UnlistedControlHost = "verificacao-calmebex.invalid";

    private readonly IProcessRunner _runner;
    private readonly Func<IReadOnlyList<InstalledBrowser>> _browsers;
    private readonly Func<string, Task<IPAddress[]>> _resolve;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Every dependency is optional so tests can pass fakes; when null, the real process runner,
    /// browser locator, local resolver and a 25 second per-probe timeout are used.
    /// </summary>
    public BlockingVerifier(
        IProcessRunner? runner = null,
        Func<IReadOnlyList<InstalledBrowser>>? browsers = null,
        Func<string, Task<IPAddress[]>>? resolve = null,
        TimeSpan? timeout = null)
    {
        _runner = runner ?? new ProcessRunner();
        _browsers = browsers ?? BrowserLocator.Find;
        _resolve = resolve ?? (host => Task.FromResult(LocalResolver.QueryA(host)));
        _timeout = timeout ?? TimeSpan.FromSeconds(25);
    }

    /// Probe name under the first domain of the list, which the direct policy covers.
    public static string PolicyProbe(IReadOnlyList<string> domains) => $"{ProbeLabel}.{domains[0]}";

    /// Probe name under the domain at position <see cref="Marks.BrowserPolicyMaxEntries" />, which only the PAC covers. <see langword="null" /> when the list is not that long, which makes the layer non-verifiable.
    public static string? PacProbe(IReadOnlyList<string> domains)
    {
        // The PAC probe needs a domain at index BrowserPolicyMaxEntries, so with exactly 1000
        // domains there is none and this returns null.
        if (domains.Count <= Marks.BrowserPolicyMaxEntries)
        {
            return null;
        }

        return $"{ProbeLabel}.{domains[Marks.BrowserPolicyMaxEntries]}";
    }

    public async Task<VerificationResult> VerifyAsync(IReadOnlyList<string> domains, string? fingerprint, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(domains);
        // An empty list is rejected because both the policy probe and the resolver check read
        // domains[0].
        if (domains.Count == 0)
        {
            throw new ArgumentException("Lista vazia.", nameof(domains));
        }

        IReadOnlyList<InstalledBrowser> installed = _browsers();
        // Browsers are probed in parallel, each with its own temporary profile; those that cannot
        // be verified are listed apart rather than dropped.
        BrowserVerification[] results = await Task.WhenAll(installed
            .Where(b => BrowserLocator.CanVerify(b.Browser))
            .Select(b => VerifyBrowserAsync(b, domains, cancellation))).ConfigureAwait(false);
        List<Browser> notVerifiable = installed.Where(b => !BrowserLocator.CanVerify(b.Browser)).Select(b => b.Browser).ToList();

        // Only the first domain is checked against the local resolver; it stands for the whole
        // hosts block.
        LayerCheck systemResolver = await CheckSystemResolverAsync(domains[0]).ConfigureAwait(false);

        return new VerificationResult(DateTimeOffset.Now, fingerprint, results, systemResolver, notVerifiable);
    }

    private async Task<BrowserVerification> VerifyBrowserAsync(InstalledBrowser browser, IReadOnlyList<string> domains, CancellationToken cancellation)
    {
        // A fresh profile per browser keeps cookies, cache and earlier sessions from affecting the
        // probes; all three probes of one browser share it.
        DirectoryInfo profile = Directory.CreateTempSubdirectory("calmebex-verificacao-");
        try
        {
            var checks = new List<LayerCheck>();

            // 1. Direct policy.
            string policyHost = PolicyProbe(domains);
            (ErrorPage.Kind kindDirect, string detailDirect) = await ProbeAsync(browser, profile.FullName, policyHost, cancellation).ConfigureAwait(false);
            // Only a policy error page counts as blocked here; an empty result, such as a timeout,
            // is inconclusive, and any other page means the policy did not apply.
            checks.Add(new LayerCheck(BlockLayer.PolicyDirect, policyHost, kindDirect == ErrorPage.Kind.BlockedByPolicy ? ProbeOutcome.Blocked : kindDirect == ErrorPage.Kind.Empty ? ProbeOutcome.Inconclusive : ProbeOutcome.NotBlocked, detailDirect));

            // 2. PAC Block list.
            string? pacHost = PacProbe(domains);
            if (pacHost is not null)
            {
                (ErrorPage.Kind kindPac, string detailPac) = await ProbeAsync(browser, profile.FullName, pacHost, cancellation).ConfigureAwait(false);
                // The PAC layer works by sending traffic to a proxy with no listener, so a proxy
                // failure page, not a policy page, is the sign of a block.
                checks.Add(new LayerCheck(BlockLayer.PolicyPac, pacHost,
                    kindPac == ErrorPage.Kind.ProxyFailed ? ProbeOutcome.Blocked : kindPac == ErrorPage.Kind.Empty ? ProbeOutcome.Inconclusive : ProbeOutcome.NotBlocked, detailPac));
            }

            // 3. Control without entries: must not be replaced by any page the browser produced.
            (ErrorPage.Kind kindControl, _) = await ProbeAsync(browser, profile.FullName, UnlistedControlHost, cancellation).ConfigureAwait(false);
            // The control host uses the reserved .invalid suffix, so a working browser should fail
            // name resolution; any other error page means the browser blocks indiscriminately and
            // its other results prove nothing.
            ProbeOutcome control = kindControl is ErrorPage.Kind.DnsUnresolvable or ErrorPage.Kind.Unclassified ? ProbeOutcome.NotBlocked
                : kindControl == ErrorPage.Kind.Empty ? ProbeOutcome.Inconclusive
                : ProbeOutcome.Blocked;

            return new BrowserVerification(browser.Browser, browser.Version, checks, control, null);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception or UnauthorizedAccessException)
        {
            // Only errors from starting or running the browser are caught; the browser is then
            // reported with no layer checks and an inconclusive control.
            return new BrowserVerification(browser.Browser, browser.Version, Array.Empty<LayerCheck>(), ProbeOutcome.Inconclusive, error.Message);
        }
        finally
        {
            // Failing to delete the profile is ignored, since a browser still holding files must
            // not turn a finished verification into an error.
            try { profile.Delete(recursive: true); } catch (IOException) { }
        }
    }

    /// Runs one URL and classifies what the browser produced.
    private async Task<(ErrorPage.Kind Kind, string Detail)> ProbeAsync(InstalledBrowser browser, string profile, string host, CancellationToken cancellation)
    {
        // English UI keeps error pages classifiable by fixed text; --dump-dom prints the final page
        // DOM to stdout, and a page that fails to load is reported on stderr as a
        // "Page load failed: net::ERR_..." line, both read by ErrorPage.Classify.
        ProcessRun run = await _runner.RunAsync(browser.ExecutablePath, new[]
        {
            "--headless=new",
            "--lang=en-US",
            $"--user-data-dir={profile}",
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-gpu",
            "--disable-extensions",
            "--dump-dom",
            $"https://{host}/",
        }, _timeout, cancellation).ConfigureAwait(false);

        return run.TimedOut ? (ErrorPage.Kind.Empty, "tempo esgotado") : ErrorPage.Classify(run.Output);
    }

    /// Asks the local resolver for the domain. Answers made only of unspecified addresses mean the <c>hosts</c> file blocks it.
    private async Task<LayerCheck> CheckSystemResolverAsync(string domain)
    {
        try
        {
            IPAddress[] answers = await _resolve(domain).ConfigureAwait(false);
            // With the no-wire query, an empty answer means the hosts file has no entry for the
            // domain, not that DNS failed.
            if (answers.Length == 0)
            {
                return new LayerCheck(BlockLayer.SystemHosts, domain, ProbeOutcome.NotBlocked, "sem entrada local (hosts não contém o domínio)");
            }

            bool blocked = answers.All(a => a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any));
            return new LayerCheck(BlockLayer.SystemHosts, domain, blocked ? ProbeOutcome.Blocked : ProbeOutcome.NotBlocked, string.Join(", ", answers.Select(a => a.ToString())));
        }
        catch (Exception error) when (error is SocketException or Win32Exception)
        {
            return new LayerCheck(BlockLayer.SystemHosts, domain, ProbeOutcome.Inconclusive, error.Message);
        }
    }
}
