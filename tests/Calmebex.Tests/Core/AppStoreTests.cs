/*
 * Tests AppStore persistence in a fresh temporary directory. One test saves a full AppData,
 * including a verification result, and checks it loads back the same. The other covers a corrupt
 * app.json: it is renamed to a timestamped backup, defaults are returned, and the problem is
 * reported. When no backup name can be used, the original stays in place and is not reported as
 * preserved.
 */
using Calmebex.Core;

namespace Calmebex.Tests;

public sealed class AppStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own directory, and Dispose removes
    /// it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calmebex-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Saved_data_loads_back_the_same()
    {
        var store = new AppStore(_dir);
        // The -3 hour offset is fine for the check on At: DateTimeOffset equality compares
        // instants, so an offset changed on load would still pass.
        var at = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(-3));
        var data = new AppData
        {
            PreferredName = "Ana",
            IntroCompletedVersion = 1,
            Journey = new JourneyRecord { SessionStartedAt = at, LongestSession = TimeSpan.FromDays(2), SupportContacted = true },
            LastVerification = new VerificationResult(at, "abc",
                [new BrowserVerification(Browser.Edge, "120", [new LayerCheck(BlockLayer.PolicyPac, "h", ProbeOutcome.Blocked, "e")], ProbeOutcome.NotBlocked)],
                new LayerCheck(BlockLayer.SystemHosts, "x.com", ProbeOutcome.Blocked, "0.0.0.0"), [Browser.Firefox]),
        };
        store.Save(data);

        var loaded = store.Load();
        Assert.Null(store.LastLoadProblem);
        Assert.Equal(data.Journey, loaded.Journey);
        Assert.Equal("Ana", loaded.PreferredName);
        Assert.Equal([Browser.Edge], loaded.LastVerification.ConfirmedBrowsers);
        Assert.Equal(ProbeOutcome.Blocked, loaded.LastVerification.SystemResolver!.Outcome);
        Assert.Equal([Browser.Firefox], loaded.LastVerification.NotVerifiable);
        Assert.Equal(at, loaded.LastVerification.At);
    }

    [Fact]
    public void A_corrupt_file_is_preserved_and_defaults_are_returned()
    {
        var store = new AppStore(_dir);
        // A missing file gives defaults and reports no problem.
        Assert.Empty(store.Load().LastVerification.Browsers);
        Assert.Null(store.LastLoadProblem);

        File.WriteAllText(Path.Combine(_dir, "app.json"), "{ not json");
        var loaded = store.Load();

        Assert.Equal(string.Empty, loaded.PreferredName);
        // Exactly one backup exists, holding the original text; the problem report names its path,
        // and app.json itself is gone.
        var backup = Assert.Single(Directory.GetFiles(_dir, "app.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
        Assert.Contains(backup, store.LastLoadProblem);
        Assert.False(File.Exists(Path.Combine(_dir, "app.json")));

        // A backup name that cannot be written leaves the original in place and is not reported as preserved.
        File.Delete(backup);
        File.WriteAllText(Path.Combine(_dir, "app.json"), "{ not json");
        // Blocks every backup name for the next ten seconds with directories of the same name,
        // assuming the backup name is UTC time to the second. The rename collides only if Load
        // runs inside that window.
        for (int s = 0; s < 10; s++)
            Directory.CreateDirectory(Path.Combine(_dir, $"app.json.corrupt-{DateTime.UtcNow.AddSeconds(s):yyyyMMddHHmmss}"));
        store.Load();
        // The problem report must not say the data were preserved.
        Assert.DoesNotContain("foram preservados", store.LastLoadProblem);
        // The corrupt file stays where it was, unchanged.
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(_dir, "app.json")));
    }
}
