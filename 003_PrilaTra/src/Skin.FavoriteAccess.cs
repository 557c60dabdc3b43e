using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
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
    /// Creates the parental PIN in a small dialog, as the folder page does inline, and then runs
    /// created with it. The PIN is set before created runs, so a lock added there is in force at
    /// once. False when the dialog closes without a PIN.
    /// </summary>
    private bool PromptNewPin(Action<string> created)
    {
        var dialog = new Window
        {
            Owner = window,
            Title = L("Create PIN", "ایجاد رمز"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            Background = Brush("#100D17"),
            Foreground = Brush("#FDF5F3")
        };
        home.StyleSelectorDialog(dialog);
        var body = new StackPanel { Margin = new Thickness(16) };
        dialog.Content = body;
        var first = Secret(body, L("Create a four-digit PIN", "ایجاد رمز چهاررقمی"));
        var second = Secret(body, L("Confirm PIN", "تکرار رمز"));
        first.MaxLength = second.MaxLength = 4;
        var error = Text("", 14, "#FA9EB9");
        body.Children.Add(error);
        string pin = null;
        body.Children.Add(Choice(L("Save PIN", "ذخیره رمز"), () =>
        {
            if (first.Password.Length != 4 || first.Password != second.Password || !first.Password.All(char.IsAsciiDigit))
            {
                error.Text = L("Enter the same four digits twice.", "رمز چهاررقمی را دو بار یکسان وارد کنید.");
                return;
            }
            pin = first.Password;
            options.SetPin(pin);
            dialog.Close();
        }));
        body.Children.Add(Choice(L("Cancel", "لغو"), dialog.Close));
        dialog.Loaded += (_, _) => first.Focus();
        dialog.ShowDialog();
        if (pin == null) return false;
        ChangeSetting(() => created(pin));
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
