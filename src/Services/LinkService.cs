/*
 * Opens a URL through the shell, silently ignoring any failure to start it.
 */
using System.Diagnostics;

namespace DreamLauncher.Services;

public static class LinkService
{
    public static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
