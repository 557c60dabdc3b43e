/*
 * Replaces a profile directory so that an interruption can be recovered. Update copies the current
 * directory into a uniquely named stage, lets the caller change it, and swaps it in through a
 * sibling ".galreto-previous" directory, moving the old data into a timestamped backup. Recover
 * runs first and finishes a swap left half-done, and any reparse point in the tree stops the
 * operation.
 */
namespace PrilaTra.Core;

public static class ProfileTransaction
{
    internal static string BackupPath(string root, string purpose)
    {
        // Backups sit in a folder next to the profile. Eight GUID characters keep two backups made
        // within the same second apart.
        var directory = Path.Combine(Path.GetDirectoryName(root)!, "GALRETO-profile-backups"); Directory.CreateDirectory(directory);
        return Path.Combine(directory, purpose + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
    }

    internal static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A linked profile file or directory cannot be migrated safely.");
    }
    /// <summary>
    /// include receives each path relative to the starting directory, and an excluded directory is
    /// skipped with all its contents. File.Copy does not overwrite, so an existing destination file
    /// throws.
    /// </summary>
    internal static void CopyTree(string from, string to, Func<string, bool>? include = null, string relative = "")
    {
        RejectLink(from); Directory.CreateDirectory(to);
        foreach (var item in new DirectoryInfo(from).EnumerateFileSystemInfos())
        {
            var itemRelative = Path.Combine(relative, item.Name);
            if (include != null && !include(itemRelative)) continue;
            RejectLink(item.FullName); var destination = Path.Combine(to, item.Name);
            if (item is DirectoryInfo directory) CopyTree(directory.FullName, destination, include, itemRelative);
            else File.Copy(item.FullName, destination);
        }
    }

    internal static string Normalize(string root)
    {
        // Dropping the trailing separator means appended suffixes name sibling directories. A
        // filesystem root has no parent and is rejected.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (Path.GetDirectoryName(full) == null) throw new InvalidDataException("A profile requires its own directory.");
        return full;
    }

    public static void Recover(string root)
    {
        // A leftover .galreto-previous means an Update stopped between its two moves.
        root = Normalize(root); var previous = root + ".galreto-previous"; if (!Directory.Exists(previous)) return;
        RejectLink(previous); // Previous data remains untouched when current data is intentionally present.
        // A missing root means the first move finished and the second did not, so the old data is
        // restored. Otherwise the old data becomes a backup.
        if (!Directory.Exists(root)) Directory.Move(previous, root);
        else Directory.Move(previous, BackupPath(root, "before-change"));
    }

    // Builds a complete replacement first, exchanges both directories, and keeps the replaced
    // directory as a backup.
    public static void Update(string root, Action<string> prepare)
    {
        root = Normalize(root); Recover(root);
        var stage = root + ".galreto-stage-" + Guid.NewGuid().ToString("N"); var previous = root + ".galreto-previous";
        try
        {
            // The stage starts as a full copy, so prepare edits a complete profile in place.
            if (Directory.Exists(root)) CopyTree(root, stage); else Directory.CreateDirectory(stage);
            prepare(stage);
            if (Directory.Exists(root)) Directory.Move(root, previous);
            try { Directory.Move(stage, root); }
            catch { if (Directory.Exists(previous) && !Directory.Exists(root)) Directory.Move(previous, root); throw; }
            if (Directory.Exists(previous)) Directory.Move(previous, BackupPath(root, "before-change"));
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
}

public static class RelayActivationPolicy
{
    /// <summary>
    /// All three conditions must hold: connected, session established, and the subscription not
    /// inactive.
    /// </summary>
    public static bool CanActivate(bool connected, bool sessionEstablished, bool subscriptionInactive)
        => connected && sessionEstablished && !subscriptionInactive;
}
