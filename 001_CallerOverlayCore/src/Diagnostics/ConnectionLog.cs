/*
 * Appends timestamped lines to connection.log in the same roaming app data folder as the settings,
 * creating that folder when needed.
 */
namespace CallerOverlay.Core.Diagnostics;

public static class ConnectionLog
{
    private static readonly object Sync = new();

    public static string GetDefaultLogPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CallerOverlay");
        return Path.Combine(dir, "connection.log");
    }

    public static void Write(string message)
    {
        // Any failure, such as an unwritable folder, is silently dropped, so Write never throws.
        try
        {
            var path = GetDefaultLogPath();
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Uses local time to the second, with two spaces before the message.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}";
            // The lock serialises appends only among threads of this process.
            lock (Sync)
            {
                File.AppendAllText(path, line);
            }
        }
        catch
        {
        }
    }
}
