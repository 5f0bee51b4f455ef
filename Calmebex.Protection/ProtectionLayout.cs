/*
 * Builds the Windows paths and registry keys the protection code works with: the hosts file, a
 * state directory with its files, per-browser policy keys and per-user Internet Settings keys.
 * Production fills these from system folders and the running account's SID, while the record
 * constructor lets other roots be supplied.
 */
using System.Security.Principal;
using Calmebex.Core;

namespace Calmebex.Protection;

public sealed record ProtectionLayout(
    string HostsPath,
    string StateDirectory,
    string PolicyRoot,
    string CurrentUserSid,
    string InternetSettingsSubKey,
    string UserHivesRoot,
    bool SecureStateDirectory)
{
    public const string DefaultInternetSettingsSubKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public static ProtectionLayout Production() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmebex"),
        @"HKLM\SOFTWARE\Policies",
        CurrentSid(),
        DefaultInternetSettingsSubKey,
        "HKU",
        true);

    public static string CurrentSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Throws when the token has no user SID, so no layout is built with a missing SID.
        return identity.User?.Value
            ?? throw new InvalidOperationException("Conta sem SID.");
    }
    public string PacFile => Path.Combine(StateDirectory, "runtime", "proxy.pac");
    public string StateFile => Path.Combine(StateDirectory, "state.json");
    public string LastResultFile => Path.Combine(StateDirectory, "last-result.json");
    public string LockFile => Path.Combine(StateDirectory, "lock.json");
    public string LogDirectory => Path.Combine(StateDirectory, "logs");
    /// <summary>
    /// Each browser key hangs under PolicyRoot; an undefined enum value throws instead of yielding
    /// a path.
    /// </summary>
    public string BrowserKey(Browser browser) => browser switch
    {
        Browser.Chrome => PolicyRoot + @"\Google\Chrome",
        Browser.Edge => PolicyRoot + @"\Microsoft\Edge",
        Browser.Brave => PolicyRoot + @"\BraveSoftware\Brave",
        Browser.Firefox => PolicyRoot + @"\Mozilla\Firefox",
        _ => throw new ArgumentOutOfRangeException(nameof(browser)),
    };
    /// <summary>
    /// The current user's SID, compared ignoring case, maps to HKCU; any other SID, such as
    /// "S-1-5-21-1-2-3-1001" with UserHivesRoot "HKU", maps to "HKU\S-1-5-21-1-2-3-1001\" plus the
    /// subkey.
    /// </summary>
    public string InternetSettingsKey(string sid) => string.Equals(
        sid,
        CurrentUserSid,
        StringComparison.OrdinalIgnoreCase) ? "HKCU\\" + InternetSettingsSubKey
        : $@"{UserHivesRoot}\{sid}\{InternetSettingsSubKey}";
}
