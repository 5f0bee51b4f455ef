/*
 * Gives each test a throwaway temp folder with a hosts file and a ProtectionLayout over it. Engine
 * joins that layout with an in-memory registry and counting hooks, and Dispose removes the folder.
 */
using Calmebex.Protection;
using Calmebex.Stubs;

namespace Calmebex.Tests;

/// <summary>A ProtectionLayout in a temp folder with the stand-in registry and hooks.</summary>
public sealed class TempMachine : IDisposable
{
    public const string UserSid = "S-1-5-21-1-2-3-1001";

    public TempMachine(string hosts = "# meu\r\n127.0.0.1 localhost\r\n")
    {
        // Root's initializer runs before this body, so the folder already exists when hosts is
        // written.
        File.WriteAllText(Path.Combine(Root, "hosts"), hosts);
        Layout = new ProtectionLayout(Path.Combine(Root, "hosts"), Path.Combine(Root, "state"), @"HKLM\SOFTWARE\Policies",
            UserSid, ProtectionLayout.DefaultInternetSettingsSubKey, "HKU", false);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("calmebex-").FullName;

    public ProtectionLayout Layout { get; }

    public InMemoryRegistry Registry { get; } = new();

    public CountingSystemHooks Hooks { get; } = new();

    public ProtectionEngine Engine() => new(Layout, Registry, Hooks);

    /// <summary>
    /// List(3) gives bet0.com, bet1.com, bet2.com.
    /// </summary>
    public static Blocklist List(int count) => new([.. Enumerable.Range(0, count).Select(i => $"bet{i}.com")], [], 0);

    /// <summary>
    /// The recursive delete also removes the hosts file and the state path.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, recursive: true);
}
