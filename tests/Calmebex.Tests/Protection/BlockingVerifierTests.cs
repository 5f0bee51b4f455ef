/*
 * Feeds BlockingVerifier scripted browser runs. PageRunner takes the URL from the last argument
 * and answers with a page chosen by its host, the browser list offers one testable and one
 * untestable browser, and the resolver returns a fixed address. Each result is then checked per
 * layer, for the unlisted control host and for the system resolver. Finally it is passed to
 * EffectiveProtection with the matching fingerprint.
 */
using System.Net;
using Calmebex.Core;
using Calmebex.Protection;

namespace Calmebex.Tests;

public class BlockingVerifierTests
{
    /// <summary>
    /// Pages carry the network error code in an error-code element. The policy code means the
    /// browser's own block stopped the load; the name-not-resolved code is what the control host
    /// must show.
    /// </summary>
    private const string PolicyPage = "<div class=\"error-code\">ERR_BLOCKED_BY_ADMINISTRATOR</div>";
    private const string ControlPage = "<div class=\"error-code\">ERR_NAME_NOT_RESOLVED</div>";

    /// <summary>
    /// Ignores the executable, timeout and cancellation. The returned ProcessRun holds the output
    /// text and whether the run timed out.
    /// </summary>
    private sealed class PageRunner(Func<string, ProcessRun> page) : IProcessRunner
    {
        public Task<ProcessRun> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellation) =>
            Task.FromResult(page(new Uri(arguments[^1]).Host));
    }

    private static Task<VerificationResult> Verify(IReadOnlyList<string> domains, Func<string, ProcessRun> page, IPAddress resolved) =>
        new BlockingVerifier(new PageRunner(page),
            () => [new(Browser.Chrome, "131", "chrome.exe"), new(Browser.Firefox, "133", "firefox.exe")],
            _ => Task.FromResult(new[] { resolved })).VerifyAsync(domains, "fp");

    [Fact]
    public async Task Blocked_probes_and_an_unresolvable_control_confirm_the_browser()
    {
        // 1001 domains put the last one, index 1000, past the native limit of 1000, so it is
        // probed through the PAC layer, where a proxy connection failure counts as blocked. Probe
        // hosts may be subdomains, hence EndsWith.
        var domains = TempMachine.List(1001).Domains;
        var result = await Verify(domains, host => new(
            host == BlockingVerifier.UnlistedControlHost ? ControlPage
            : host.EndsWith(domains[1000], StringComparison.Ordinal) ? "ERR_PROXY_CONNECTION_FAILED"
            : PolicyPage, false), IPAddress.Any);

        var chrome = Assert.Single(result.Browsers);
        Assert.True(chrome.Confirmed);
        Assert.Equal([BlockLayer.PolicyDirect, BlockLayer.PolicyPac], chrome.Checks.Select(c => c.Layer));
        Assert.Equal([Browser.Firefox], result.NotVerifiable);
        Assert.Equal(ProbeOutcome.Blocked, result.SystemResolver!.Outcome);
        Assert.Equal(EffectiveState.Confirmed, EffectiveProtection.Evaluate(new(ProtectionLevel.Active, []), result, "fp"));
    }

    [Fact]
    public async Task A_page_without_the_policy_error_is_not_blocked()
    {
        // A page that loads normally fails the policy probe and leaves the control open, and a
        // loopback answer is not counted as blocked.
        var result = await Verify(["bet.com"], _ => new("<html>apostas</html>", false), IPAddress.Loopback);

        Assert.Equal([Browser.Chrome], result.FailedBrowsers);
        Assert.Equal(ProbeOutcome.NotBlocked, result.Browsers[0].UnlistedControl);
        Assert.Equal(ProbeOutcome.NotBlocked, result.SystemResolver!.Outcome);
    }

    [Fact]
    public async Task A_timeout_is_inconclusive()
    {
        // A run that timed out with no output is Inconclusive, neither confirming nor failing the
        // browser. With one domain there is only the direct policy check.
        var result = await Verify(["bet.com"], _ => new(string.Empty, true), IPAddress.Any);

        var chrome = Assert.Single(result.Browsers);
        Assert.Equal(ProbeOutcome.Inconclusive, Assert.Single(chrome.Checks).Outcome);
        Assert.False(chrome.Confirmed || chrome.Failed);
    }

    [Fact]
    public async Task A_load_failure_printed_on_standard_error_confirms_the_browser()
    {
        using var machine = new TempMachine();
        var browser = Path.Combine(machine.Root, "chromium");
        // The script reads its last argument as the URL and writes a load failure to standard
        // error: name-not-resolved for the .invalid control host and the policy code otherwise.
        // The verifier therefore has to read standard error as well.
        File.WriteAllText(browser, """
            #!/bin/sh
            for a; do url=$a; done
            case "$url" in
              *.invalid/) echo "[0101/1:INFO] Page load failed: net::ERR_NAME_NOT_RESOLVED" >&2 ;;
              *) echo "[0101/1:INFO] Page load failed: net::ERR_BLOCKED_BY_ADMINISTRATOR" >&2 ;;
            esac
            """.ReplaceLineEndings("\n"));
        // Needs a Unix-like system, because SetUnixFileMode and the sh script do not run on
        // Windows.
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var result = await new BlockingVerifier(new ProcessRunner(), () => [new(Browser.Chrome, "156", browser)],
            _ => Task.FromResult(new[] { IPAddress.Any })).VerifyAsync(["bet.com"], "fp");

        Assert.True(Assert.Single(result.Browsers).Confirmed);
    }

    [Fact]
    public void Error_pages_are_classified_by_their_network_code()
    {
        Assert.Equal(ErrorPage.Kind.Empty, ErrorPage.Classify("").Kind);
        // Classify returns the kind together with the matched code. Proxy and tunnel failures both
        // map to ProxyFailed, and an unknown code is kept as Unclassified with that code.
        Assert.Equal((ErrorPage.Kind.BlockedByPolicy, "ERR_BLOCKED_BY_ADMINISTRATOR"), ErrorPage.Classify(PolicyPage));
        Assert.Equal(ErrorPage.Kind.ProxyFailed, ErrorPage.Classify("x ERR_PROXY_CONNECTION_FAILED").Kind);
        Assert.Equal(ErrorPage.Kind.ProxyFailed, ErrorPage.Classify("x ERR_TUNNEL_CONNECTION_FAILED").Kind);
        Assert.Equal(ErrorPage.Kind.DnsUnresolvable, ErrorPage.Classify(ControlPage).Kind);
        Assert.Equal((ErrorPage.Kind.Unclassified, "ERR_CONNECTION_REFUSED"), ErrorPage.Classify("ERR_CONNECTION_REFUSED"));
        Assert.Equal(ErrorPage.Kind.Unclassified, ErrorPage.Classify("<html>ok</html>").Kind);
    }
}
