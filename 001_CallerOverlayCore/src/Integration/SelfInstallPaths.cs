/*
 * Decides whether the running executable should copy itself to the per-user install folder, with
 * helpers for checking arguments and comparing paths. In ShouldSelfInstall, --portable always
 * prevents installing. A copy already in the install folder installs only when --install is given,
 * and a copy anywhere else installs unless it already is the install path.
 */
namespace CallerOverlay.Core.Integration;

/// <summary>
/// Standard locations for a self-installed copy of the app (no .NET required on target PC).
/// </summary>
public static class SelfInstallPaths
{
    public const string AppFolderName = "CallerOverlay";
    public const string ExeFileName = "CallerOverlay.exe";
    public const string PortableArgument = "--portable";
    public const string InstallArgument = "--install";

    public static string GetDefaultInstallDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, AppFolderName);
    }

    public static string GetDefaultInstallExePath() =>
        Path.Combine(GetDefaultInstallDirectory(), ExeFileName);

    /// <summary>
    /// Needs an exact match ignoring case; a null list counts as absent.
    /// </summary>
    public static bool HasArgument(IEnumerable<string>? args, string argument) =>
        args?.Any(arg => arg.Equals(argument, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Compares paths after trimming whitespace and quotes, making them absolute where possible,
    /// turning forward slashes into backslashes and dropping trailing backslashes, all ignoring
    /// case. A blank side never matches.
    /// </summary>
    public static bool IsSamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        static string Normalize(string value)
        {
            var trimmed = value.Trim().Trim('"');
            try
            {
                trimmed = Path.GetFullPath(trimmed);
            }
            catch
            {
            }

            return trimmed.Replace('/', '\\').TrimEnd('\\');
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldSelfInstall(
        string currentExePath,
        string? installExePath,
        IEnumerable<string>? args)
    {
        if (HasArgument(args, PortableArgument))
        {
            return false;
        }

        if (IsUnderInstallDirectory(currentExePath))
        {
            return HasArgument(args, InstallArgument) && !IsSamePath(currentExePath, installExePath);
        }

        // A null install path never matches, so for example C:\Downloads\CallerOverlay.exe with no
        // install path returns true.
        return !IsSamePath(currentExePath, installExePath);
    }

    /// <summary>
    /// Compares the exe's own folder with the install folder exactly, so an exe in a subfolder of
    /// it does not count. Any path error returns false.
    /// </summary>
    public static bool IsUnderInstallDirectory(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return false;
        }

        try
        {
            var installDir = Path.GetFullPath(GetDefaultInstallDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var exeDir = Path.GetDirectoryName(Path.GetFullPath(exePath.Trim().Trim('"')));
            if (string.IsNullOrWhiteSpace(exeDir))
            {
                return false;
            }

            exeDir = Path.GetFullPath(exeDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(installDir, exeDir, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
