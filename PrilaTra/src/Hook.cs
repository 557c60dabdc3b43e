/*
 * Appends diagnostic lines to a per-user log file. Failed reduces an exception to its innermost
 * cause's type and stack trace, leaving out its message, and hands that line to Log. Log holds one
 * lock while writing and drops I/O and access errors instead of passing them to the caller.
 */
namespace PrilaTra;

internal static class Hook
{
    private static readonly object Gate = new();
    internal static void Failed(string stage, Exception error)
    {
        var step = error.GetBaseException();
        Log(stage + " " + step.GetType().FullName + " " +
            new System.Diagnostics.StackTrace(step, false));
    }

    internal static void Log(string text)
    {
        try
        {
            // The lock stops the size check, rename and append of concurrent callers from
            // interleaving.
            lock (Gate)
            {
                var folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "galreto-desktop.log");
                var info = new FileInfo(path);
                // Past 2 MiB the log becomes galreto-desktop.log.old, replacing the previous one,
                // so disk use stays near 4 MiB.
                if (info is { Exists: true, Length: > 2 * 1024 * 1024 })
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {text}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
