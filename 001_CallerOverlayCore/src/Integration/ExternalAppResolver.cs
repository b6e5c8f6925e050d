/*
 * Finds the executable to launch by trying three sources in order: a configured full path, running
 * processes matching candidate names, and likely folders near a search root and under standard
 * folders. Candidate file names are the preferred name followed by the built-in defaults.
 * Directories are produced lazily, so the search stops at the first existing file. File-existence
 * and process-lookup checks can be passed in to replace the defaults.
 */
namespace CallerOverlay.Core.Integration;

/// <summary>
/// Locates an external order executable by searching configured paths and nearby folders.
/// </summary>
public static class ExternalAppResolver
{
    /// <summary>
    /// Names earlier in this list are tried first in every folder. Case-insensitive de-duplication
    /// drops OrderWin.exe as a repeat of orderwin.exe, leaving six entries.
    /// </summary>
    public static readonly string[] DefaultCandidateExeNames =
    {
        "order_win.exe",
        "orderwin.exe",
        "OrderWin.exe",
        "order_win_utility.exe",
        "order-win.exe",
        "pos.exe",
        "orders.exe"
    };

    public static string? Resolve(
        string? configuredPath,
        string? preferredExeName,
        string? searchRoot,
        Func<string, string?>? runningProcessPathLookup = null,
        Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;

        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // Surrounding whitespace and quotes are stripped, so a pasted path that still has
            // quotes matches.
            var full = configuredPath.Trim().Trim('"');
            if (fileExists(full))
            {
                return full;
            }

            // When the configured file is missing, its file name still drives the search unless a
            // preferred exe name was also set.
            preferredExeName = string.IsNullOrWhiteSpace(preferredExeName)
                ? Path.GetFileName(full)
                : preferredExeName;
        }

        var candidateNames = BuildCandidateNames(preferredExeName);

        // Running processes are checked before any folder, and each path returned must still exist
        // as a file.
        if (runningProcessPathLookup is not null)
        {
            foreach (var name in candidateNames)
            {
                var running = runningProcessPathLookup(name);
                if (!string.IsNullOrWhiteSpace(running) && fileExists(running))
                {
                    return running;
                }
            }
        }

        // Folders form the outer loop, so every candidate name is tried in one folder before the
        // search moves to the next.
        foreach (var directory in EnumerateSearchDirectories(searchRoot))
        {
            foreach (var name in candidateNames)
            {
                var candidate = Path.Combine(directory, name);
                if (fileExists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the preferred name first, then the defaults. Each name is trimmed of whitespace and
    /// quotes, given an .exe suffix if missing, and kept only once ignoring case. For example,
    /// "billing" gives billing.exe plus the six distinct defaults, seven names in all.
    /// </summary>
    public static IReadOnlyList<string> BuildCandidateNames(string? preferredExeName)
    {
        var names = new List<string>();
        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var name = value.Trim().Trim('"');
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name += ".exe";
            }

            if (!names.Any(existing => existing.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                names.Add(name);
            }
        }

        Add(preferredExeName);
        foreach (var name in DefaultCandidateExeNames)
        {
            Add(name);
        }

        return names;
    }

    /// <summary>
    /// Yields, in this order, the search root, its parent, named subfolders of the parent with
    /// their release folders, and the root's release folder. It then yields four standard folders,
    /// each followed by named subfolders and their release folders. Existence is not checked here;
    /// Resolve's file test filters out missing directories.
    /// </summary>
    public static IEnumerable<string> EnumerateSearchDirectories(string? searchRoot)
    {
        // Created once per enumeration, this set drops repeats by full path ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<string> Yield(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                yield break;
            }

            string full;
            // A path that cannot be made absolute is skipped without ending the enumeration.
            try
            {
                full = Path.GetFullPath(path);
            }
            catch
            {
                yield break;
            }

            if (seen.Add(full))
            {
                yield return full;
            }
        }

        foreach (var dir in Yield(searchRoot))
        {
            yield return dir;
        }

        if (!string.IsNullOrWhiteSpace(searchRoot))
        {
            string? parent = null;
            try
            {
                // A drive root has no parent, so in that case only the root and its release folder
                // are searched.
                parent = Directory.GetParent(searchRoot)?.FullName;
            }
            catch
            {
            }

            foreach (var dir in Yield(parent))
            {
                yield return dir;
            }

            if (parent is not null)
            {
                foreach (var folder in new[]
                         {
                             "OrderWin",
                             "order_win",
                             "order-win",
                             "Order",
                             "POS",
                             "Flutter",
                             "app",
                             "release"
                         })
                {
                    foreach (var dir in Yield(Path.Combine(parent, folder)))
                    {
                        yield return dir;
                    }

                    foreach (var dir in Yield(Path.Combine(parent, folder, "release")))
                    {
                        yield return dir;
                    }
                }
            }

            foreach (var dir in Yield(Path.Combine(searchRoot, "release")))
            {
                yield return dir;
            }
        }

        foreach (var baseDir in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            foreach (var dir in Yield(baseDir))
            {
                yield return dir;
            }

            // An unavailable special folder comes back empty and gets no subfolders.
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                continue;
            }

            foreach (var folder in new[]
                     {
                         "OrderWin",
                         "order_win",
                         "order-win",
                         "CallerOverlay",
                         "Apps"
                     })
            {
                foreach (var dir in Yield(Path.Combine(baseDir, folder)))
                {
                    yield return dir;
                }

                foreach (var dir in Yield(Path.Combine(baseDir, folder, "release")))
                {
                    yield return dir;
                }
            }
        }
    }
}
