using System.ComponentModel;
using System.Diagnostics;
using Calmebex.Core;

namespace Calmebex.Protection;

public sealed record RunningBrowser(Browser Browser, DateTime StartedAt);

/// Browsers running on the host, ordered by brand.
///
/// Closing them stays with the operator: sessions restore tabs and a process shut down without consent may be in the middle of a purchase.
public static class RunningBrowsers
{
    /// Process name of each browser.
    private static readonly (Browser Browser, string Executable)[] Names =
    [
        (Browser.Chrome, "chrome"),
        (Browser.Edge, "msedge"),
        (Browser.Brave, "brave"),
        (Browser.Firefox, "firefox"),
    ];

    /// Browsers started before <paramref name="moment"/>.
    ///
    /// A browser started after the block is not in this set: it reads the policy already in place.
    public static IReadOnlyList<RunningBrowser> StartedBefore(DateTimeOffset moment)
    {
        var predecessors = new List<RunningBrowser>();
        // For each brand the earliest start time among its processes is kept, because one old
        // process can keep a session that predates the block.
        foreach ((Browser browser, string name) in Names)
        {
            DateTime? started = null;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        DateTime current = process.StartTime;
                        if (started is null || current < started)
                        {
                            started = current;
                        }
                    }
                    catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                    {
                        // The process has just terminated.
                    }
                }
            }

            // StartTime is local time, so the moment is converted to local time before comparing.
            if (started is DateTime start && start < moment.LocalDateTime)
            {
                predecessors.Add(new RunningBrowser(browser, start));
            }
        }

        return predecessors;
    }
}
