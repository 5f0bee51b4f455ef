/*
 * Finds installed browsers by probing one fixed relative path under Program Files, Program Files
 * (x86) and local application data. For each browser the first existing file wins, and its file
 * version is read. CanVerify then tells which of the found browsers can be checked by dumping a
 * page.
 */
using System.Diagnostics;
using Calmebex.Core;

namespace Calmebex.Protection;

/// <summary>
/// Version is the executable's file version, or "?" when the file carries none.
/// </summary>
public sealed record InstalledBrowser(Browser Browser, string Version, string ExecutablePath);

/// <summary>Browsers installed in their usual folders, machine-wide or for the current user.</summary>
public static class BrowserLocator
{
    /// <summary>
    /// Each relative path is joined to every root in turn; the order of the roots decides which
    /// copy is reported when a browser is installed in more than one place.
    /// </summary>
    private static readonly (Browser Browser, string Path)[] Places =
    [
        (Browser.Chrome, @"Google\Chrome\Application\chrome.exe"),
        (Browser.Edge, @"Microsoft\Edge\Application\msedge.exe"),
        (Browser.Brave, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
        (Browser.Firefox, @"Mozilla Firefox\firefox.exe"),
    ];

    public static IReadOnlyList<InstalledBrowser> Find()
    {
        // GetFolderPath gives an empty string for a folder the system lacks. Such roots are
        // filtered out, because Path.Combine with an empty root would leave a path relative to the
        // working directory.
        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ];
        var found = new List<InstalledBrowser>();
        foreach (var (browser, relative) in Places)
        {
            var path = roots.Where(root => root.Length > 0)
                .Select(root => Path.Combine(root, relative))
                .FirstOrDefault(File.Exists);
            if (path is not null)
            {
                // At most one entry per browser; browsers not found are left out rather than
                // listed as missing.
                found.Add(new InstalledBrowser(browser, FileVersionInfo.GetVersionInfo(path).FileVersion ?? "?", path));
            }
        }

        return found;
    }

    /// <summary>Only Chromium browsers print the page with --dump-dom.</summary>
    public static bool CanVerify(Browser browser) => browser is Browser.Chrome or Browser.Edge or Browser.Brave;
}
