/*
 * Checks the hosts block and the PAC script at the text level. HostsBlock must append its marked
 * block without touching the user's bytes, and must refuse to edit any file whose markers are not
 * one clean pair. The PAC output is run in the Jint JavaScript engine, so routing is tested the
 * way a browser would evaluate it.
 */
using System.Text;
using Calmebex.Protection;

namespace Calmebex.Tests;

public class HostsAndPacTests
{
    [Fact]
    public void Hosts_update_keeps_the_users_bytes_and_writes_only_on_change()
    {
        using var m = new TempMachine();
        // A BOM and CRLF line endings in the user's part must survive byte for byte.
        byte[] original = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("# usuário\r\n127.0.0.1 localhost\r\n")];
        File.WriteAllBytes(m.Layout.HostsPath, original);

        Assert.True(HostsBlock.Update(m.Layout.HostsPath, ["a.com", "b.com"]));
        var written = File.ReadAllBytes(m.Layout.HostsPath);
        Assert.Equal(original, written[..original.Length]);
        // The block follows the file's CRLF style, lists each domain with its www form, and ends
        // with the end marker.
        Assert.EndsWith("\r\n0.0.0.0 www.b.com\r\n" + Marks.HostsEnd + "\r\n", Encoding.UTF8.GetString(written));

        // The same list gives the same content, so nothing is written and the result is false. A
        // null list removes the block and gives back the exact original bytes.
        Assert.False(HostsBlock.Update(m.Layout.HostsPath, ["a.com", "b.com"]));
        Assert.True(HostsBlock.Update(m.Layout.HostsPath, null));
        Assert.Equal(original, File.ReadAllBytes(m.Layout.HostsPath));
    }

    [Fact]
    public void A_damaged_block_is_refused()
    {
        // An end with no start, a second start before an end, and two blocks are all refused
        // rather than guessed at.
        Assert.Throws<ProtectionRefusedException>(() => HostsBlock.RemoveOwn(["a", Marks.HostsEnd]));
        Assert.Throws<ProtectionRefusedException>(() => HostsBlock.RemoveOwn([Marks.HostsStart, "x", Marks.HostsStart, Marks.HostsEnd]));
        Assert.Throws<ProtectionRefusedException>(() => HostsBlock.RemoveOwn(
            [Marks.HostsStart, Marks.HostsEnd, "a", Marks.HostsStart, Marks.HostsEnd]));
        // A single well-formed block is removed with its contents, and everything around it is
        // kept.
        Assert.Equal(["a", "b"], HostsBlock.RemoveOwn(["a", Marks.HostsStart, "0.0.0.0 x.com", Marks.HostsEnd, "b"]));
    }

    [Fact]
    public void Pac_sends_listed_domains_and_subdomains_to_the_proxy()
    {
        var pac = Pac.Build(["bet.com", "casino.net"], Marks.BlackholeProxy);
        var script = new Jint.Engine().Execute(pac);
        string Route(string host) => script.Invoke("FindProxyForURL", $"https://{host}/", host).ToString();

        Assert.StartsWith(Marks.PacSignature + "\n", pac);
        // Listed domains and any of their subdomains, in any letter case, go to the blackhole
        // proxy. A name that only ends in the same letters, or one that adds a suffix, stays
        // DIRECT.
        Assert.Equal("PROXY 127.0.0.1:9", Route("bet.com"));
        Assert.Equal("PROXY 127.0.0.1:9", Route("www.live.CASINO.net"));
        Assert.Equal("DIRECT", Route("notbet.com"));
        Assert.Equal("DIRECT", Route("bet.com.br"));
        Assert.Equal("DIRECT", Route("localhost"));
    }

    [Fact]
    public void Only_the_projects_own_pac_values_are_recognised()
    {
        var pac = Pac.Build(["bet.com"], Marks.BlackholeProxy);
        // Only JSON built from a PAC that carries the signature counts as the project's own. Other
        // scripts, other JSON, non-JSON text and non-string values do not.
        Assert.True(Pac.IsOwnProxySettings(Pac.ProxySettingsJson(pac)));
        Assert.False(Pac.IsOwnProxySettings(Pac.ProxySettingsJson("function FindProxyForURL() { return \"DIRECT\"; }")));
        Assert.False(Pac.IsOwnProxySettings("{\"ProxyMode\":\"direct\"}"));
        Assert.False(Pac.IsOwnProxySettings("não é json"));
        Assert.False(Pac.IsOwnProxySettings(7));

        // An auto-config URL is recognised only as a file URL ending in state/runtime/proxy.pac.
        // The same path over http, or another file, does not match.
        Assert.True(Pac.IsOwnAutoConfigUrl(Pac.FileUrl(Path.Combine(Path.GetTempPath(), "state", "runtime", "proxy.pac"))));
        Assert.False(Pac.IsOwnAutoConfigUrl("http://corp.example/runtime/proxy.pac"));
        Assert.False(Pac.IsOwnAutoConfigUrl(Pac.FileUrl(Path.Combine(Path.GetTempPath(), "other.pac"))));
        Assert.False(Pac.IsOwnAutoConfigUrl(null));
    }
}
