/*
 * Opens addresses through the Windows shell, only those that Links.IsAllowed accepts, and puts
 * text on the clipboard.
 */
using System.Diagnostics;
using System.Windows;
using Calmebex.Core;

namespace Calmebex.Desktop.Services;

public sealed class ShellLauncher : IExternalLauncher
{
    public void Open(Uri address)
    {
        if (Links.IsAllowed(address))
        {
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
    }

    public void CopyText(string text) => Clipboard.SetText(text);
}
