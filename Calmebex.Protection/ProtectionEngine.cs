/*
 * Turns protection on and off for one Windows user by writing three layers: a hosts block, a PAC
 * file referenced by the user's AutoConfigURL, and registry policies for three Chromium browsers
 * and Firefox. Enable first validates input, checks who owns any earlier activation, and captures
 * the values it will overwrite through Merge. It saves that state before the first write, so an
 * interrupted run still leaves Disable with the originals. Disable changes only what carries the
 * project's marks: its own PAC URL, its DoH and proxy values, and policy entries numbered from
 * PolicyIndexBase. It restores the saved originals, deletes the keys it created and then removes
 * the state. Values set by others are left in place and listed in KeptThirdPartyValues.
 */
using System.Globalization;
using System.Text;
using Calmebex.Core;

namespace Calmebex.Protection;

/// <summary>
/// Ativa e desativa a proteção. Ativar configura os três mecanismos juntos: PAC para o Windows,
/// políticas por navegador e hosts. Desativar desfaz o que foi
/// feito e nada mais: entradas que o usuário colocou na mão continuam intactas.
/// </summary>
public sealed class ProtectionEngine
{
    /// <summary>
    /// The three Chromium browsers share the same policy value names (DnsOverHttpsMode,
    /// ProxySettings, URLBlocklist), so every per-browser loop walks this array, and Firefox is
    /// handled separately with its own key layout.
    /// </summary>
    private static readonly Browser[] Chromium =
    [
        Browser.Chrome, Browser.Edge, Browser.Brave,
    ];

    private readonly ProtectionLayout _layout;
    private readonly IRegistry _registry;
    private readonly ISystemHooks _hooks;
    private readonly StateStore _store;
    /// <summary>
    /// Read only when no earlier state exists, to stamp EnabledAt. It defaults to UtcNow when the
    /// constructor gets no clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public ProtectionEngine(ProtectionLayout layout, IRegistry registry, ISystemHooks hooks, Func<DateTimeOffset>? clock = null)
    {
        _layout = layout;
        _registry = registry;
        _hooks = hooks;
        _store = new StateStore(layout);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public OperationReport Enable(Blocklist list, string targetUserSid)
    {
        ArgumentNullException.ThrowIfNull(list);
        // An empty list is refused before any state is read or written, so a failed call changes
        // nothing.
        if (list.Domains.Count == 0)
        {
            throw new ProtectionRefusedException("A lista não tem nenhum domínio válido.");
        }

        if (!SidRules.IsValid(targetUserSid))
        {
            throw new ProtectionRefusedException("Usuário alvo inválido.");
        }

        var report = new OperationReport { Action = "enable", DomainCount = list.Domains.Count };
        if (list.Rejected.Count > 0)
        {
            report.Warnings.Add($"{list.Rejected.Count} linha(s) da lista não são domínios válidos e foram ignoradas.");
        }

        if (list.IgnoredTerms > 0)
        {
            report.Warnings.Add($"terms.txt tem {list.IgnoredTerms} termo(s). O bloqueio por termo está desativado e eles foram ignorados.");
        }

        // Load may return null (no state yet), and it sets PreservedCorruptFile when the stored
        // state could not be read.
        var previous = _store.Load();
        var corrupt = _store.PreservedCorruptFile;
        if (corrupt is not null)
        {
            report.Warnings.Add($"Estado anterior ilegível, preservado em {corrupt}.");
        }

        var owner = previous?.TargetUserSid;
        // Only one user can own an activation at a time. The SID comparison ignores case, so the
        // same SID in different casing is not treated as another user.
        if (owner is not null && !string.Equals(owner, targetUserSid, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProtectionRefusedException(
                "A proteção já foi ativada para outro usuário deste computador. Desative antes de ativar para você.");
        }

        var internetKey = _layout.InternetSettingsKey(targetUserSid);
        // The current user's settings are always reachable. Any other SID needs its hive loaded
        // under UserHivesRoot, because the Internet Settings key being written lives inside it.
        if (!string.Equals(targetUserSid, _layout.CurrentUserSid, StringComparison.OrdinalIgnoreCase)
            && !_registry.KeyExists($@"{_layout.UserHivesRoot}\{targetUserSid}"))
        {
            throw new ProtectionRefusedException(
                "O perfil do usuário não está carregado. A ativação precisa ser feita com esse usuário conectado.");
        }

        // Proxy conflicts only add a warning and never stop activation.
        report.Warnings.AddRange(ProxyConflicts(internetKey));

        // The PAC text and its JSON form are built before any write, so a failure here leaves the
        // machine untouched.
        var pac = Pac.Build(list.Domains, Marks.BlackholeProxy);
        var proxySettings = Pac.ProxySettingsJson(pac);

        HostsBlock.RemoveOwn(TextFiles.Read(_layout.HostsPath).Lines);

        // Merge reads the current registry values before any project write, so what it records are
        // the person's own values. Saving before the try means Disable can restore them even if a
        // later step fails.
        var merged = Merge(previous, targetUserSid, internetKey);
        _store.Save(merged);

        var createdKeys = new List<string>();
        try
        {
            // Backup único, antes da primeira escrita: nunca é sobrescrito,
            // então continua sendo o original mesmo depois de edições anteriores.
            if (!File.Exists(_layout.HostsPath + Marks.HostsBackupSuffix))
            {
                // File.Copy without overwrite fails if the target exists, which is why the
                // existence check comes first.
                File.Copy(_layout.HostsPath, _layout.HostsPath + Marks.HostsBackupSuffix);
            }

            report.Steps.Add(HostsBlock.Update(_layout.HostsPath, list.Domains)
                ? "Arquivo hosts atualizado."
                : "Arquivo hosts já estava atualizado.");

            Directory.CreateDirectory(Path.GetDirectoryName(_layout.PacFile)!);
            // UTF8Encoding(false) writes no byte order mark, so the PAC file starts directly with
            // script text.
            AtomicFile.Write(_layout.PacFile, new UTF8Encoding(false).GetBytes(pac));

            // EnsureKey's result is collected into createdKeys, which the finally block persists
            // so that Disable can delete those keys later.
            createdKeys.AddRange(_registry.EnsureKey(internetKey));
            _registry.SetString(internetKey, "AutoConfigURL", Pac.FileUrl(_layout.PacFile));
            // Programs pick up the new AutoConfigURL only after this refresh.
            _hooks.RefreshInternetSettings();
            report.Steps.Add("Proxy automático do Windows configurado para o seu usuário.");

            var nativeEntries = SetBrowserPolicies(list.Domains, proxySettings, createdKeys);
            report.Steps.Add(
                $"Políticas de Chrome, Edge, Brave e Firefox aplicadas: lista completa via PAC e {nativeEntries} de {list.Domains.Count} domínios no bloqueio nativo (limite do navegador).");

            _hooks.FlushDnsCache();
            report.Steps.Add("Cache de DNS limpo.");
            // Succeeded and NativeBlocklistEntries are set on a copy through the with expression,
            // and only on the path where every step finished.
            return report with { Succeeded = true, NativeBlocklistEntries = nativeEntries };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            throw new ProtectionPartialFailureException(
                $"A ativação falhou no meio ({ex.Message}). Parte da proteção pode ter sido aplicada. Desative para desfazer com segurança.", ex);
        }
        finally
        {
            // Grava o que conseguiu criar mesmo em falha parcial, para o
            // disable apagar depois em vez de deixar registro vazio órfão.
            if (createdKeys.Count > 0)
            {
                // Union keeps keys recorded by earlier activations and drops duplicates
                // case-insensitively, so re-enabling never loses a key to delete.
                _store.Save(merged with { CreatedKeys = [.. merged.CreatedKeys.Union(createdKeys, StringComparer.OrdinalIgnoreCase)] });
            }
        }
    }

    public OperationReport Disable(string? requestedUserSid)
    {
        var report = new OperationReport { Action = "disable" };
        var state = _store.Load();
        var corrupt = _store.PreservedCorruptFile;
        if (corrupt is not null)
        {
            report.Warnings.Add($"Estado ilegível, preservado em {corrupt}. Só o que tem a assinatura do projeto foi removido.");
        }

        if (File.Exists(_layout.HostsPath))
        {
            report.Steps.Add(HostsBlock.Update(_layout.HostsPath, null)
                ? "Entradas do projeto removidas do hosts."
                : "O hosts não tinha entradas do projeto.");
        }

        // The SID is taken from the stored state first, then from the request if valid, then from
        // the current user. Example: no state and an invalid requested SID means the current user
        // is cleaned.
        var userSid = state?.TargetUserSid ?? (SidRules.IsValid(requestedUserSid) ? requestedUserSid! : _layout.CurrentUserSid);
        var internetKey = _layout.InternetSettingsKey(userSid);
        var currentPac = _registry.GetValue(internetKey, "AutoConfigURL");
        // Only the project's own PAC URL is changed. Any other value is reported as third party
        // and left in place.
        if (Pac.IsOwnAutoConfigUrl(currentPac))
        {
            if (!string.IsNullOrEmpty(state?.OriginalAutoConfigUrl))
            {
                _registry.SetString(internetKey, "AutoConfigURL", state.OriginalAutoConfigUrl);
                report.Steps.Add("Proxy automático restaurado para o valor anterior.");
            }
            else
            {
                _registry.DeleteValue(internetKey, "AutoConfigURL");
                report.Steps.Add("Proxy automático do projeto removido.");
            }
        }
        else if (currentPac is not null)
        {
            report.KeptThirdPartyValues.Add($@"{internetKey}\AutoConfigURL");
        }

        _hooks.RefreshInternetSettings();

        // Policy values are cleared before RemoveCreatedKeys runs, because DeleteKeyIfEmpty cannot
        // remove keys that still hold them.
        RemoveBrowserPolicies(state, report);

        RemoveCreatedKeys(state);
        report.Steps.Add("Políticas de navegador do projeto removidas; valores anteriores restaurados.");

        if (File.Exists(_layout.PacFile))
        {
            File.Delete(_layout.PacFile);
        }

        // The state is deleted only after every restore has used it. If anything earlier throws,
        // the state survives for a repeated Disable.
        _store.Delete();

        _hooks.FlushDnsCache();

        return report with { Succeeded = true };
    }

    /// <summary>
    /// Mais fundas primeiro, para um disable interrompido não tentar apagar o pai antes do filho
    /// e deixar folha vazia para trás.
    /// </summary>
    private void RemoveCreatedKeys(ProtectionState? state)
    {
        // Depth is the number of backslashes in the path. Example: "A\B\C" (2) is handled before
        // "A\B" (1), so the parent is empty when its turn comes.
        foreach (var key in (state?.CreatedKeys ?? []).OrderByDescending(k => k.Count(c => c == '\\')))
        {
            _registry.DeleteKeyIfEmpty(key);
        }
    }

    private ProtectionState Merge(ProtectionState? existing, string targetUserSid, string internetKey)
    {
        var currentPac = _registry.GetValue(internetKey, "AutoConfigURL") as string;
        // A current value that is empty or belongs to the project is not the user's. In that case
        // the original from the earlier state is kept, so enabling twice does not record the
        // project's own URL as the original.
        var original = string.IsNullOrEmpty(currentPac) || Pac.IsOwnAutoConfigUrl(currentPac)
            ? existing?.OriginalAutoConfigUrl
            : currentPac;

        var browsers = new Dictionary<Browser, BrowserOriginal>();
        foreach (var browser in Chromium)
        {
            var key = _layout.BrowserKey(browser);
            var doh = _registry.GetValue(key, "DnsOverHttpsMode") as string;
            // "off" é o que este projeto escreve; se já estiver assim ao ativar,
            // guardá-lo faria o disable restaurá-lo como se fosse um valor da pessoa.
            if (doh == Marks.OwnDohMode)
            {
                doh = null;
            }

            var proxy = _registry.GetValue(key, "ProxySettings") as string;
            if (Pac.IsOwnProxySettings(proxy))
            {
                proxy = null;
            }

            // Ativar duas vezes não pode apagar o original.
            BrowserOriginal? previous = null;
            existing?.Browsers.TryGetValue(browser, out previous);
            // A value read now wins. Otherwise the one saved by an earlier activation is kept.
            browsers[browser] = new BrowserOriginal(doh ?? previous?.DnsOverHttpsMode, proxy ?? previous?.ProxySettings);
        }

        var firefoxKey = _layout.BrowserKey(Browser.Firefox) + @"\DNSOverHTTPS";
        var ffx = _registry.GetValue(firefoxKey, "Enabled") as int?;
        // Enabled = 0 is the value SetBrowserPolicies writes, so it is not recorded as the
        // person's original.
        if (ffx == 0)
        {
            ffx = null;
        }

        return new ProtectionState
        {
            TargetUserSid = targetUserSid,
            OriginalAutoConfigUrl = original,
            Browsers = browsers,
            FirefoxDohEnabled = ffx ?? existing?.FirefoxDohEnabled,
            EnabledAt = existing?.EnabledAt ?? _clock(),
            CreatedKeys = existing?.CreatedKeys ?? [],
        };
    }

    /// <summary>Retorna quantas entradas entraram na lista negra nativa (limite de mil por política).</summary>
    private int SetBrowserPolicies(IReadOnlyList<string> domains, string proxyJson, List<string> created)
    {
        // Example: with a limit of 1000 and a list of 2500 domains, the first 1000 in list order
        // are written natively and 1000 is returned. The full list still reaches the browsers
        // through the PAC.
        var nativeLimit = Math.Min(domains.Count, Marks.BrowserPolicyMaxEntries);
        var subset = domains.Take(Marks.BrowserPolicyMaxEntries).ToList();

        foreach (var browser in Chromium)
        {
            var key = _layout.BrowserKey(browser);
            created.AddRange(_registry.EnsureKey(key));
            _registry.SetString(key, "DnsOverHttpsMode", Marks.OwnDohMode);
            _registry.SetString(key, "ProxySettings", proxyJson);

            var listKey = $@"{key}\URLBlocklist";
            created.AddRange(_registry.EnsureKey(listKey));
            // Old project entries are cleared before writing. A shorter list would otherwise leave
            // stale indices past the new end, e.g. from an earlier longer list.
            ClearOwnEntries(listKey);
            for (var i = 0; i < subset.Count; i++)
            {
                // Value names are PolicyIndexBase + i in invariant decimal. ClearOwnEntries
                // recognises its own entries by this numbering.
                _registry.SetString(listKey, (Marks.PolicyIndexBase + i).ToString(CultureInfo.InvariantCulture), subset[i]);
            }
        }

        var firefox = _layout.BrowserKey(Browser.Firefox);
        var doh = firefox + @"\DNSOverHTTPS";
        created.AddRange(_registry.EnsureKey(doh));
        _registry.SetDword(doh, "Enabled", 0);

        var filter = firefox + @"\WebsiteFilter\Block";
        created.AddRange(_registry.EnsureKey(filter));
        ClearOwnEntries(filter);
        for (var i = 0; i < subset.Count; i++)
        {
            _registry.SetString(filter, (Marks.PolicyIndexBase + i).ToString(CultureInfo.InvariantCulture), "*://*." + subset[i] + "/*");
        }

        return nativeLimit;
    }

    private void RemoveBrowserPolicies(ProtectionState? state, OperationReport report)
    {
        foreach (var browser in Chromium)
        {
            var key = _layout.BrowserKey(browser);
            // A browser with no policy key has nothing of the project's to undo.
            if (!_registry.KeyExists(key))
            {
                continue;
            }

            BrowserOriginal? original = null;
            state?.Browsers.TryGetValue(browser, out original);

            var dohValue = _registry.GetValue(key, "DnsOverHttpsMode");
            if (dohValue is string mode && mode == Marks.OwnDohMode)
            {
                Restore(key, "DnsOverHttpsMode", original?.DnsOverHttpsMode);
            }
            else if (dohValue is not null)
            {
                report.KeptThirdPartyValues.Add($@"{key}\DnsOverHttpsMode");
            }

            var proxy = _registry.GetValue(key, "ProxySettings");
            if (Pac.IsOwnProxySettings(proxy))
            {
                Restore(key, "ProxySettings", original?.ProxySettings);
            }
            else if (proxy is not null)
            {
                report.KeptThirdPartyValues.Add($@"{key}\ProxySettings");
            }

            var listKey = $@"{key}\URLBlocklist";
            ClearOwnEntries(listKey);
            // The key is kept when the user still has entries numbered below the base.
            _registry.DeleteKeyIfEmpty(listKey);
        }

        var firefox = _layout.BrowserKey(Browser.Firefox);
        var doh = firefox + @"\DNSOverHTTPS";
        var ffxDoh = _registry.GetValue(doh, "Enabled");
        // 0 is taken as the project's value and is restored from the state or deleted. Any other
        // value is reported and kept.
        if (ffxDoh is int ffx && ffx == 0)
        {
            if (state?.FirefoxDohEnabled is int previous)
            {
                _registry.SetDword(doh, "Enabled", previous);
            }
            else
            {
                _registry.DeleteValue(doh, "Enabled");
            }
        }
        else if (ffxDoh is not null)
        {
            report.KeptThirdPartyValues.Add($@"{doh}\Enabled");
        }

        var filter = firefox + @"\WebsiteFilter\Block";
        ClearOwnEntries(filter);
        _registry.DeleteKeyIfEmpty(filter);
    }

    private void Restore(string key, string name, string? original)
    {
        // A null or empty original means no value existed before, so the value is deleted rather
        // than written empty.
        if (!string.IsNullOrEmpty(original))
        {
            _registry.SetString(key, name, original);
        }
        else
        {
            _registry.DeleteValue(key, name);
        }
    }

    /// <summary>Apaga só as entradas numeradas a partir de 9000, que são as que este projeto escreve.</summary>
    private void ClearOwnEntries(string key)
    {
        if (!_registry.KeyExists(key))
        {
            return;
        }

        foreach (var name in _registry.GetValueNames(key))
        {
            // NumberStyles.None rejects signs and whitespace. Example with base 9000: "9005" is
            // deleted, while "12", "-9001" and "abc" are kept.
            if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index >= Marks.PolicyIndexBase)
            {
                _registry.DeleteValue(key, name);
            }
        }
    }

    private List<string> ProxyConflicts(string internetKey)
    {
        var conflicts = new List<string>();
        // Only a ProxyEnable DWORD equal to 1 counts as an active manual proxy.
        if (_registry.GetValue(internetKey, "ProxyEnable") is int enabled && enabled == 1)
        {
            conflicts.Add($"proxy manual do Windows ({_registry.GetValue(internetKey, "ProxyServer")})");
        }

        var pac = _registry.GetValue(internetKey, "AutoConfigURL") as string;
        if (pac is not null && !Pac.IsOwnAutoConfigUrl(pac))
        {
            conflicts.Add($"proxy automático {pac}");
        }

        foreach (var browser in Chromium)
        {
            var proxy = _registry.GetValue(_layout.BrowserKey(browser), "ProxySettings");
            if (proxy is not null && !Pac.IsOwnProxySettings(proxy))
            {
                conflicts.Add($"política de proxy do {Names.Of(browser)}");
            }
        }

        // All conflicts are joined into one warning, or none is returned when nothing was found.
        return conflicts.Count == 0
            ? []
            : [$"Este computador já tinha configuração de proxy ({string.Join("; ", conflicts)}). "
              + "Enquanto a proteção estiver ativa, o PAC do projeto a substitui e sites fora da lista saem direto; "
              + "em rede corporativa isso pode cortar o acesso. Desativar devolve o valor anterior."];
    }
}
