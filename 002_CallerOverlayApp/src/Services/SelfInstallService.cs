/*
 * Copies the running exe over the install path, creating the folder if needed, and starts that
 * copy with the same arguments. SelfInstallPaths.ShouldSelfInstall decides whether this happens at
 * all.
 */
using System.Diagnostics;
using CallerOverlay.Core.Integration;

namespace CallerOverlay.App.Services;

public static class SelfInstallService
{
    /// <summary>
    /// True when this exe was copied to the install folder and the installed copy was started, so
    /// this process should end.
    /// </summary>
    public static bool TryInstallAndRelaunch(string[] args, out string? installError)
    {
        installError = null;
        var currentExePath = Environment.ProcessPath;
        var installExePath = SelfInstallPaths.GetDefaultInstallExePath();
        // Without a known exe path there is nothing to copy, and returning false tells the caller
        // to carry on.
        if (string.IsNullOrWhiteSpace(currentExePath)
            || !SelfInstallPaths.ShouldSelfInstall(currentExePath, installExePath, args))
        {
            return false;
        }

        try
        {
            var installDirectory = Path.GetDirectoryName(installExePath)!;
            Directory.CreateDirectory(installDirectory);
            File.Copy(currentExePath, installExePath, overwrite: true);

            var startInfo = new ProcessStartInfo(installExePath)
            {
                UseShellExecute = false,
                WorkingDirectory = installDirectory
            };
            foreach (var arg in args)
            {
                // ArgumentList passes each argument on unchanged and leaves the quoting to the
                // runtime.
                startInfo.ArgumentList.Add(arg);
            }

            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            // Copy or start failures are reported through installError rather than thrown.
            installError = ex.Message;
            return false;
        }
    }
}
