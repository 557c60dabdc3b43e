using System;
using System.Threading;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// A favourite area under key opens when no PIN is set, the key is not locked or it was
    /// already granted; otherwise the PIN is asked for, only when ask allows a prompt, and a grant
    /// then lasts while favoriteGrants holds it.
    /// </summary>
    private bool FavoriteGrant(string key, bool ask)
    {
        if (options.PinHash == "" || !options.LockedFav.Contains(key) || favoriteGrants.Contains(key)) return true;
        if (!ask || !AskPin()) return false;
        favoriteGrants.Add(key);
        return true;
    }

    /// <summary>
    /// Runs a PIN-guarded change once the PIN is entered, then saves and redraws as any settings
    /// change does. A declined PIN changes nothing.
    /// </summary>
    private bool Require(Action granted, string purpose)
    {
        if (!AskPin())
        {
            Hook.Log("PIN_DECLINED " + purpose);
            return false;
        }
        ChangeSetting(granted);
        return true;
    }

    /// <summary>
    /// Creates the parental PIN through the program's PIN setup (PinEntry, whose PinPrompt.Submit
    /// saves it), then runs created with the PIN as stored, its hash. The PIN is set before created
    /// runs, so a lock added there is in force at once. False when the setup closes without a PIN.
    /// </summary>
    private bool PromptNewPin(Action<string> created)
    {
        if (!PinEntry(true)) return false;
        ChangeSetting(() => created(options.PinHash));
        return true;
    }

    /// <summary>
    /// Saved rows are matched against the provider only for the selected playlist while it exists
    /// and is not restricted. FavoriteRows asks again after its awaits, so a switch or restriction
    /// that lands meanwhile stops the match.
    /// </summary>
    private bool RemoteFolderResolution(string id) => Account(id) != null && id == Selected && !KnownRestricted(id);

    /// <summary>
    /// A catalogue tile picked from the Add picker toggles the favourite: FavoriteToggle checks the
    /// source again and saves or removes it.
    /// </summary>
    private void OpenFavoriteDestination(Place add, string owner, Tile tile, Place page, CancellationToken ct, int generation) =>
        _ = new FavoriteToggle { skin = this, owner = owner, add = add, tile = tile, page = page, ct = ct, generation = generation }.Toggle();

    /// <summary>
    /// The channel a history row describes, built like a saved favourite's stub, for entries the
    /// catalogue no longer resolves. Protected rows carry no address, so their Url stays empty.
    /// </summary>
    private object HistoryChannel(HistoryEntry e)
    {
        object channel = Activator.CreateInstance(NativeChannel);
        SetValue(channel, "Name", e.Title);
        SetValue(channel, "Group", Txt(e.Item, "Group"));
        SetValue(channel, "SeriesId", e.Parent);
        SetValue(channel, "Url", Txt(e.Item, "Url"));
        var kind = NativeChannel.GetProperty("MediaKind");
        kind.SetValue(channel, Enum.Parse(kind.PropertyType, e.Kind));
        return channel;
    }

    private AccountProfile? TryAccount(string id) => Account(id) as AccountProfile;

    private static string IdOf(AccountProfile account) => account.Id;

    private static string AccountName(AccountProfile account) => account.Name;

    private static class Source
    {
        /// <summary>
        /// The scheme, host and port of an address, so an item address can be compared with the
        /// gateway origin; text that is not an absolute address comes back unchanged.
        /// </summary>
        internal static string Normal(string value) =>
            Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() : value;
    }
}
