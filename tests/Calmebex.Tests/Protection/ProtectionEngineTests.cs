/*
 * Runs ProtectionEngine against a TempMachine whose hosts file, state folder and registry are
 * separate for each test, so each test can read back exactly what Enable and Disable wrote. Enable
 * writes the hosts block, the PAC file, the user's auto-config URL and per-browser policies, and
 * records in the state file what it created and replaced. Disable uses that state to restore the
 * user's values, keep third-party changes and delete what it created. Refusals are checked to
 * leave files and registry untouched.
 */
using Calmebex.Core;
using Calmebex.Protection;

namespace Calmebex.Tests;

public class ProtectionEngineTests
{
    /// <summary>
    /// These browsers take the same policy value names; Browser.Firefox uses its own keys, checked
    /// separately.
    /// </summary>
    private static readonly Browser[] Chromium = [Browser.Chrome, Browser.Edge, Browser.Brave];

    [Fact]
    public void Enable_applies_hosts_pac_and_browser_policies()
    {
        using var m = new TempMachine();
        // 1200 domains exceed the native limit of 1000, so the browser lists hold the first 1000
        // while the hosts file and the PAC take them all.
        var report = m.Engine().Enable(TempMachine.List(1200), TempMachine.UserSid);

        var hosts = File.ReadAllLines(m.Layout.HostsPath);
        Assert.Equal(["# meu", "127.0.0.1 localhost", Marks.HostsStart, "0.0.0.0 bet0.com", "0.0.0.0 www.bet0.com"], hosts[..5]);
        // Two user lines, two markers and 2 × 1200 domain lines.
        Assert.Equal(2 + 2 + 2400, hosts.Length);
        Assert.Equal(Pac.FileUrl(m.Layout.PacFile), m.Registry.GetValue(m.Layout.InternetSettingsKey(TempMachine.UserSid), "AutoConfigURL"));
        Assert.StartsWith(Marks.PacSignature, File.ReadAllText(m.Layout.PacFile));
        foreach (var browser in Chromium)
        {
            var key = m.Layout.BrowserKey(browser);
            Assert.Equal("off", m.Registry.GetValue(key, "DnsOverHttpsMode"));
            Assert.True(Pac.IsOwnProxySettings(m.Registry.GetValue(key, "ProxySettings")));
            // Native entries are numbered from 9000: bet0.com is 9000, and in the Firefox filter
            // bet999.com, the 1000th domain, is 9999.
            Assert.Equal("bet0.com", m.Registry.GetValue(key + @"\URLBlocklist", "9000"));
            Assert.Equal(1000, m.Registry.GetValueNames(key + @"\URLBlocklist").Count);
        }

        var firefox = m.Layout.BrowserKey(Browser.Firefox);
        Assert.Equal(0, m.Registry.GetValue(firefox + @"\DNSOverHTTPS", "Enabled"));
        Assert.Equal("*://*.bet999.com/*", m.Registry.GetValue(firefox + @"\WebsiteFilter\Block", "9999"));
        Assert.Equal(1000, m.Registry.GetValueNames(firefox + @"\WebsiteFilter\Block").Count);

        // The state records the target user, the enable time and the keys that did not exist
        // before, such as the Firefox key, so Disable can delete them.
        var state = new StateStore(m.Layout).Load()!;
        Assert.Equal(TempMachine.UserSid, state.TargetUserSid);
        Assert.NotNull(state.EnabledAt);
        Assert.Contains(firefox, state.CreatedKeys);
        Assert.True(report.Succeeded);
        Assert.Equal((1200, 1000), (report.DomainCount, report.NativeBlocklistEntries));
        // The hooks show a single refresh and a single flush for the whole operation.
        Assert.Equal((1, 1), (m.Hooks.Refreshes, m.Hooks.Flushes));
    }

    [Fact]
    public void Disable_restores_the_users_values_and_keeps_what_others_changed()
    {
        using var m = new TempMachine();
        var original = File.ReadAllBytes(m.Layout.HostsPath);
        var internet = m.Layout.InternetSettingsKey(TempMachine.UserSid);
        var chrome = m.Layout.BrowserKey(Browser.Chrome);
        var edge = m.Layout.BrowserKey(Browser.Edge);
        // Values present before Enable: the user's own auto-config URL, a DNS-over-HTTPS mode and
        // a blocklist entry.
        m.Registry.SetString(internet, "AutoConfigURL", "http://corp.example/proxy.pac");
        m.Registry.SetString(chrome, "DnsOverHttpsMode", "automatic");
        m.Registry.SetString(chrome + @"\URLBlocklist", "1", "user.example");
        var engine = m.Engine();
        // Enable replaces the existing auto-config URL and warns with its address.
        Assert.Contains(engine.Enable(TempMachine.List(3), TempMachine.UserSid).Warnings, w => w.Contains("corp.example"));
        // This value is changed after Enable by someone else, so Disable must keep it and report
        // it.
        m.Registry.SetString(edge, "ProxySettings", "{\"ProxyMode\":\"direct\"}");

        var report = engine.Disable(null);

        Assert.Equal("http://corp.example/proxy.pac", m.Registry.GetValue(internet, "AutoConfigURL"));
        Assert.Equal("automatic", m.Registry.GetValue(chrome, "DnsOverHttpsMode"));
        Assert.Null(m.Registry.GetValue(chrome, "ProxySettings"));
        // Of the blocklist, only the user's entry 1 remains.
        Assert.Equal(["1"], m.Registry.GetValueNames(chrome + @"\URLBlocklist"));
        Assert.Equal("{\"ProxyMode\":\"direct\"}", m.Registry.GetValue(edge, "ProxySettings"));
        Assert.Equal([edge + @"\ProxySettings"], report.KeptThirdPartyValues);
        // Keys and files the engine created are removed, and the hosts file returns to its
        // original bytes.
        Assert.False(m.Registry.KeyExists(m.Layout.BrowserKey(Browser.Firefox)));
        Assert.False(m.Registry.KeyExists(m.Layout.BrowserKey(Browser.Brave)));
        Assert.False(m.Registry.KeyExists(edge + @"\URLBlocklist"));
        Assert.False(File.Exists(m.Layout.StateFile));
        Assert.False(File.Exists(m.Layout.PacFile));
        Assert.Equal(original, File.ReadAllBytes(m.Layout.HostsPath));
    }

    [Fact]
    public void Refusals_change_nothing()
    {
        // The hosts file has a start marker but no end, which HostsBlock refuses.
        using var m = new TempMachine("127.0.0.1 localhost\r\n" + Marks.HostsStart + "\r\n0.0.0.0 x.com\r\n");
        var damaged = File.ReadAllBytes(m.Layout.HostsPath);
        var engine = m.Engine();

        // An empty list, the LocalSystem SID and a damaged hosts file are each refused before
        // anything is written: no state folder and no registry keys appear.
        Assert.Throws<ProtectionRefusedException>(() => engine.Enable(TempMachine.List(0), TempMachine.UserSid));
        Assert.Throws<ProtectionRefusedException>(() => engine.Enable(TempMachine.List(3), "S-1-5-18"));
        Assert.Throws<ProtectionRefusedException>(() => engine.Enable(TempMachine.List(3), TempMachine.UserSid));
        Assert.Equal(damaged, File.ReadAllBytes(m.Layout.HostsPath));
        Assert.False(Directory.Exists(m.Layout.StateDirectory));
        Assert.False(m.Registry.KeyExists(m.Layout.InternetSettingsKey(TempMachine.UserSid)));
        Assert.False(m.Registry.KeyExists(m.Layout.BrowserKey(Browser.Chrome)));

        // After the hosts file is repaired, Enable works. A second Enable for another user whose
        // HKU key exists is then refused, and neither the state file nor that user's keys change.
        File.WriteAllText(m.Layout.HostsPath, "127.0.0.1 localhost\r\n");
        engine.Enable(TempMachine.List(3), TempMachine.UserSid);
        const string other = "S-1-5-21-1-2-3-1002";
        m.Registry.EnsureKey($@"HKU\{other}");
        var state = File.ReadAllBytes(m.Layout.StateFile);
        Assert.Throws<ProtectionRefusedException>(() => engine.Enable(TempMachine.List(4), other));
        Assert.Equal(state, File.ReadAllBytes(m.Layout.StateFile));
        Assert.False(m.Registry.KeyExists(m.Layout.InternetSettingsKey(other)));
    }

    [Fact]
    public void An_unreadable_state_is_preserved_and_disable_still_removes_the_projects_values()
    {
        using var m = new TempMachine();
        var engine = m.Engine();
        engine.Enable(TempMachine.List(3), TempMachine.UserSid);
        // The state is corrupted after a successful Enable.
        File.WriteAllText(m.Layout.StateFile, "{ quebrado");

        var report = engine.Disable(null);

        // The corrupt state is kept under a state.json.corrupt- name, and the single warning names
        // that path. Disable still removes the auto-config URL, the browser value and the hosts
        // block.
        var preserved = Assert.Single(Directory.GetFiles(m.Layout.StateDirectory, "state.json.corrupt-*"));
        Assert.Contains(preserved, Assert.Single(report.Warnings));
        Assert.Null(m.Registry.GetValue(m.Layout.InternetSettingsKey(TempMachine.UserSid), "AutoConfigURL"));
        Assert.Null(m.Registry.GetValue(m.Layout.BrowserKey(Browser.Chrome), "DnsOverHttpsMode"));
        Assert.DoesNotContain(Marks.HostsStart, File.ReadAllText(m.Layout.HostsPath));
    }

    [Fact]
    public void A_secured_state_folder_that_is_a_link_is_refused()
    {
        using var m = new TempMachine();
        var target = Directory.CreateDirectory(Path.Combine(m.Root, "elsewhere")).FullName;
        Directory.CreateSymbolicLink(m.Layout.StateDirectory, target);

        // With SecureStateDirectory set, EnsureDirectory refuses a state folder that is a symbolic
        // link to another place.
        var store = new StateStore(m.Layout with { SecureStateDirectory = true });

        Assert.Throws<ProtectionRefusedException>(store.EnsureDirectory);
    }
}
