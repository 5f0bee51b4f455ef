namespace Calmebex.Protection;

/// Literal markers of the text files.
public static class Marks
{
    /// Start marker of the block written into the <c>hosts</c> file.
    public const string HostsStart = "# ===== BettingBlocker START (nao editar manualmente) =====";
    public const string HostsEnd = "# ===== BettingBlocker END =====";

    /// Signature line of the generated PAC.
    public const string PacSignature = "// Gerado automaticamente por BlockBettingSites.ps1 - nao editar a mao.";

    /// Blackhole proxy used in the PAC: well-known port without a listener, local connection.
    public const string BlackholeProxy = "127.0.0.1:9";

    /// <c>DnsOverHttpsMode</c> imposed on the browsers.
    public const string OwnDohMode = "off";

    /// Positional base of the numbered policy entries.
    public const int PolicyIndexBase = 9000;

    /// Maximum number of browser policy entries per root.
    public const int BrowserPolicyMaxEntries = 1000;

    /// <summary>
    /// The PAC is passed inline as a base64 data URI rather than as a file or URL.
    /// </summary>
    public const string PacDataUriPrefix = "data:application/x-ns-proxy-autoconfig;base64,";

    /// Suffix of the <c>hosts</c> backup file.
    public const string HostsBackupSuffix = ".betblocker.bak";
}
