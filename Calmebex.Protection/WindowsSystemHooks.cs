/*
 * Calls WinINet and the DNS client through P/Invoke. RefreshInternetSettings sends the
 * settings-changed option and then the refresh option, both with no handle and no buffer.
 * FlushDnsCache empties the resolver cache. The boolean results of both native calls are not
 * checked.
 */
using System.Runtime.InteropServices;

namespace Calmebex.Protection;

/// <summary>Tells WinINet that the proxy settings changed and empties the DNS client cache.</summary>
public sealed partial class WindowsSystemHooks : ISystemHooks
{
    /// <c>INTERNET_OPTION_SETTINGS_CHANGED</c> and <c>INTERNET_OPTION_REFRESH</c>.
    private const int SettingsChanged = 39;
    private const int Refresh = 37;

    [LibraryImport("wininet.dll", EntryPoint = "InternetSetOptionW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool InternetSetOption(nint internet, int option, nint buffer, int length);

    [LibraryImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DnsFlushResolverCache();

    public void RefreshInternetSettings()
    {
        // Settings-changed goes first, then refresh; neither option takes a buffer, so both pass
        // zero and length 0.
        InternetSetOption(nint.Zero, SettingsChanged, nint.Zero, 0);
        InternetSetOption(nint.Zero, Refresh, nint.Zero, 0);
    }

    public void FlushDnsCache() => DnsFlushResolverCache();
}
