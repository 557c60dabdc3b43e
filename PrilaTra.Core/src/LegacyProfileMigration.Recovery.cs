namespace PrilaTra.Core;

public static partial class LegacyProfileMigration
{
    /// <summary>
    /// Reads the file, or its .bak copy when the file is missing or cannot be read, and then calls
    /// recovered. An unsupported schema is not damage, so it never falls back.
    /// </summary>
    static T ReadRecoverable<T>(string path, Func<string, T> read, Action? recovered)
    {
        var backup = path + ".bak";
        if (File.Exists(path))
        {
            try { return read(path); }
            catch (Exception error) when (error is not NotSupportedException && File.Exists(backup)) { }
        }
        var result = read(backup);
        recovered?.Invoke();
        return result;
    }
}
