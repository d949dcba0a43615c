/*
 * Two app-wide helpers: one appends the exception, stack trace included, to crash.log under the
 * launcher root with a round-trip local timestamp; the other swaps the first merged resource
 * dictionary for Themes/<theme>.xaml.
 */
using System.IO;
using System.Windows;
using DreamLauncher.Config;
using DreamLauncher.Utilities;

namespace DreamLauncher;

public partial class App
{
    // Never throws itself.
    public static void LogCrash(Exception ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(LauncherConfig.RootPath, "crash.log"),
                $"{DateTime.Now:O} {ex}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    // Replaces the theme dictionary that App.xaml merges first.
    public static void ApplyTheme(AppTheme theme) =>
        Current.Resources.MergedDictionaries[0] =
            new ResourceDictionary { Source = new Uri($"Themes/{theme}.xaml", UriKind.Relative) };
}
