/*
 * Two system-wide refreshes: reloading Internet settings and flushing the DNS cache.
 */
namespace Calmebex.Protection;

public interface ISystemHooks
{
    void RefreshInternetSettings();

    void FlushDnsCache();
}
