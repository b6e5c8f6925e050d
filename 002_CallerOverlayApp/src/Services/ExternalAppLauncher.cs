/*
 * Finds the configured external program and starts it with the caller's number put into the
 * argument template. ExternalAppResolver does the search, with a lookup of running processes as
 * one of its sources. Failures come back as a message, not as an exception.
 */
using System.Diagnostics;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Integration;

namespace CallerOverlay.App.Services;

public static class ExternalAppLauncher
{
    public static bool TryLaunch(AppSettings settings, string? phoneNumber, out string? error, out string? path)
    {
        error = null;
        path = ExternalAppResolver.Resolve(
            settings.ExternalAppPath,
            settings.ExternalAppExeName,
            AppContext.BaseDirectory,
            FindRunningProcessPath);
        if (path is null)
        {
            // The message names the configured path when one is set, otherwise the exe name.
            var wanted = string.IsNullOrWhiteSpace(settings.ExternalAppPath)
                ? settings.ExternalAppExeName
                : settings.ExternalAppPath;
            error = $"{wanted} was not found. Set its path in Settings.";
            return false;
        }

        try
        {
            // Each "{number}" becomes the number. A null number leaves it empty: "/dial {number}"
            // gives "/dial ".
            var arguments = settings.ExternalAppArguments.Replace("{number}", phoneNumber ?? string.Empty);
            var startInfo = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
            };
            // The process handle is released at once; nothing waits for the program.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string? FindRunningProcessPath(string exeName)
    {
        // GetProcessesByName takes the name without its extension, so "order_win.exe" is searched
        // as "order_win". The first process whose path can be read wins.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName));
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    var fileName = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }
                catch (Exception)
                {
                    // A process of another user or an elevated one does not show its path.
                }
            }

            return null;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }
}
