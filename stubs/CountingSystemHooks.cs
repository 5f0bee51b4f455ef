// Stand-in for the WinINet and dnsapi calls of WindowsSystemHooks, which do not exist off Windows:
// it counts the calls instead of making them.
using Calmebex.Protection;

namespace Calmebex.Stubs;

public sealed class CountingSystemHooks : ISystemHooks
{
    public int Refreshes { get; private set; }

    public int Flushes { get; private set; }

    public void RefreshInternetSettings() => Refreshes++;

    public void FlushDnsCache() => Flushes++;
}
