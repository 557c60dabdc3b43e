/*
 * Prepares the process for startup and serves a few helpers used later. Prepare runs a fixed
 * sequence: it clears test variables in packaged runs, resolves the profile root, recovers any
 * interrupted profile transaction, imports the sibling legacy profile (default root only),
 * publishes the full root path, applies a queued restore, honours the cleanup marker files, and
 * finally prepares the relay host. Each step relies on the ones before it, so Prepare must run
 * once before windows attach. UsesLocalRelay, Attach and the logging helpers are read or called
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PrilaTra.Core;

namespace PrilaTra;

public static class DesktopBootstrap
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint length, nint name);

    private static void ClearPackagedTestInputs()
    {
        uint length = 0;
        // Only a result of 122 to this zero-length query lets the variables be cleared; any other
        // result returns early and leaves them as they are.
        if (GetCurrentPackageFullName(ref length, 0) != 122) return;
        foreach (var name in new[]
        {
            "GALRETO_PLAYLIST_PRESET", "GALRETO_SKIN_SMOKE", "GALRETO_SKIN_FIXTURES",
            "GALRETO_SKIN_SMOKE_RESULT", "GALRETO_UI_PROOF", "GALRETO_QA_CURSOR_SIGNAL",
            "GALRETO_SKIN_READY", "GALRETO_LIVE_TEST_TAG"
        })
            Environment.SetEnvironmentVariable(name, null);
    }

    public static void Prepare()
    {
        ClearPackagedTestInputs();
        Environment.SetEnvironmentVariable("GALRETO_PRODUCTION_VERSION", "1.1.48");
        var root = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GALRETO Player", "Profile");
        // Recovery runs before the import and every later read, so no step sees a half-written
        // profile.
        ProfileTransaction.Recover(root);
        // Import only happens for the default location; a custom GALRETO_DATA_ROOT never pulls in
        // the sibling ClassicProfile folder.
        if (Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") == null)
        {
            // The import source sits beside the profile folder in the same parent: a root ending
            // in …\Profile gives …\ClassicProfile.
            var sibling = Path.Combine(Path.GetDirectoryName(root)!, "ClassicProfile");
            string outcome;
            try { outcome = LegacyProfileMigration.Import(sibling, root); }
            catch (Exception error)
            {
                Hook.Failed("PROFILE_MIGRATION", error);
                System.Windows.MessageBox.Show(
                    "GALRETO could not import your 1.1.33 profile. Close version 1.1.33 and retry as the same Windows user. Your original profile files are preserved. Details are in galreto-desktop.log.",
                    "PrilaTra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                // Rethrows after the warning so that Prepare stops and none of the later startup
                // steps run on a profile that failed to import.
                throw;
            }
            if (outcome == "imported-from-backup")
                System.Windows.MessageBox.Show(
                    "Your primary 1.1.33 account file was unreadable. GALRETO restored the saved backup. Both original files have been retained.",
                    "PrilaTra");
            Hook.Log("PROFILE_MIGRATION outcome=" + outcome);
        }
        Directory.CreateDirectory(root);
        // Writing the full path back means every later reader of the variable gets an absolute
        // root, even when a relative one was supplied.
        Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", Path.GetFullPath(root));
        var restore = ProfileRestore.ApplyPending();
        if (restore == "unreadable")
            System.Windows.MessageBox.Show(
                "The queued GALRETO backup could not be read. Your current library will open.",
                "GALRETO");

        var clearFavorites = Path.Combine(root, "clear-favorites-after-uninstall");
        var clearPlayback = Path.Combine(root, "clear-playback-after-install");
        // Either marker clears the playback state. Only the favorites marker also removes pins and
        // the legacy favorite lists.
        var removePinsDue = File.Exists(clearFavorites);
        if (removePinsDue || File.Exists(clearPlayback))
        {
            var config = new ConfigStore(root);
            var state = config.Load();
            LocalPlaybackCleanup.ClearState(state, removePinsDue);
            config.SaveClearedState(state);
            LocalPlaybackCleanup.ClearFiles(root, removePinsDue);
            if (removePinsDue)
            {
                var legacy = Options.Read();
                legacy.FavoriteFolders.Clear(); legacy.HiddenFav.Clear(); legacy.LockedFav.Clear();
                legacy.Save();
            }
            // The markers are deleted only after all cleanup succeeded, so an exception above
            // leaves them in place and the cleanup is retried on the next start.
            File.Delete(clearPlayback);
            File.Delete(clearFavorites);
        }
        RelayHost.Prepare();
        Hook.Log("GALRETO_STANDALONE_START version=1.1.48");
    }

    public static bool UsesLocalRelay(Uri media)
    {
        var r = RelayHost.Gateway;
        return r != null && media.IsLoopback &&
               media.GetLeftPart(UriPartial.Authority).Equals(r.Origin, StringComparison.OrdinalIgnoreCase);
    }

    public static void FitStartupWindow(System.Windows.Window window)
    {
        Skin.FitStartupWindow(window);
    }

    /// <summary>
    /// A weak table lets a closed window be collected without an explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<System.Windows.Window, Skin> Skins = [];
    public static void Attach(System.Windows.Window window)
    {
        // Attaching the same window twice is a no-op.
        if (Skins.TryGetValue(window, out _)) return;
        Skin.BindBeforeNativeLoad(window);
        var skin = new Skin(window, false);
        Skins.Add(window, skin);
        // On failure, the entry is removed and the skin detached, so a later Attach on the same
        // window can start over.
        try { skin.Attach(); }
        catch { Skins.Remove(window); skin.Detach(); throw; }
    }
    public static void LogRecoveryEvent(
        string stage,
        long generation,
        string symptom = "None",
        int attempt = 0,
        long delayMs = 0)
    {
        // Stages or symptoms outside these fixed sets are dropped silently, so the log only ever
        // contains the known vocabulary.
        bool validStage = stage is "scheduled" or "reopen" or "progress-observed"
            or "resumed-before-retry";
        bool validSymptom = symptom is "None" or "NativeErrorOrEnd" or "StartupTimeout"
            or "InputStopped" or "DecodeStopped" or "OutputStopped";
        if (!validStage || !validSymptom)
            return;
        Hook.Log($"LIVE_RECOVERY stage={stage} symptom={symptom} generation={generation} attempt={attempt} delayMs={delayMs}");
    }
    public static void LogFailure(string stage, Exception error) => Hook.Failed(stage, error);
}
