/*
 * Supplies the small predicates, selectors and state holders that the Skin class hands to LINQ
 * queries, UI lookups, event hooks and background sync tasks. SharedCallbacks keeps no instance
 * state. Its methods test WPF controls by tag, automation name or content, or pick one value out
 * of a data record. Its static delegate fields have types that match those methods, so a delegate
 * can be stored once and reused. The other nested classes each carry the values one callback
 * needs: SyncOperation checks whether a sync is still wanted and cancels it if not,
 * SectionSyncPass and SectionKindSync carry a section sync's mode and token, and SectionWaiter
 * with FolderListProbe poll the window, send keys to a folder list and check its header.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Has no instance fields, so the single shared instance carries no state. Its methods depend
    /// only on their arguments and on what they call, such as LiveMap, Txt and Metadata.
    /// </summary>
    [System.Serializable]
    private sealed class SharedCallbacks
    {
        /// <summary>
        /// The one instance whose methods can be bound to the static delegate fields. Being
        /// readonly, the reference never changes after type initialization.
        /// </summary>
        public static readonly SharedCallbacks instance = new SharedCallbacks();

        /// <summary>
        /// Each static field below is a delegate slot whose signature matches an instance method
        /// further down; for example, isActivePage and IsActivePage both take a Button and return
        /// bool. Like any static field, each starts as null until assigned.
        /// </summary>
        public static System.Func<System.Collections.Generic.KeyValuePair<string, PlaylistRead>, bool> isFinishedRead;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, PlaylistRead>, System.DateTime> readTime;

        public static System.Action<System.Threading.Tasks.Task<PlaylistRows>> observeFault;

        public static System.Action createTransferAction;

        public static System.Action redeemTransferAction;

        public static System.Func<char, bool> isTransferCodeChar;

        public static System.Func<System.Net.NetworkInformation.NetworkInterface, bool> isActiveInterface;

        public static System.Func<System.Net.NetworkInformation.NetworkInterface, System.Net.NetworkInformation.NetworkInterfaceType> interfaceType;

        public static System.Func<NetworkSample, System.ValueTuple<string, string>> networkRoute;

        public static System.Func<PlaybackReading, bool> hasFreeze;

        public static System.Func<Button, bool> bns;

        public static System.Func<System.DateTimeOffset> bnt;

        public static System.Func<Button, bool> isActivePage;

        public static System.Func<Button, bool> bnv;

        public static System.Func<Button, bool> bnw;

        public static System.Func<Button, bool> bnx;

        public static System.Func<FolderChoice, string> folderKey;

        public static System.Windows.Input.KeyEventHandler bnz;

        public static System.Func<ProviderFolder, string> pinFolderName;

        public static System.Func<ProviderFolder, string> pinFolderId;

        public static System.Func<ProviderTitle, string> titleCategory;

        public static System.Func<ProviderFolder, string> directoryFolderName;

        public static System.Func<ProviderFolder, string> shownFolderName;

        public static System.Func<FolderChoice, string> chosenFolderKey;

        public static System.Func<Tile, bool> hasMissingGroup;

        public static System.Func<PagePicture, bool> boh;

        public static System.Func<PagePicture, bool> boi;

        public static System.Func<PagePicture, System.Threading.Tasks.Task> boj;

        public static System.Func<PagePicture, bool> bok;

        public static System.Func<PagePicture, ArtTarget> bol;

        public static System.Func<Button, bool> isHoveredOrFocused;

        public static System.Func<string, bool> bon;

        public static System.Func<Button, bool> isActiveTag;

        public static System.Func<Tile, SearchListItem> toSearchListItem;

        public static System.Func<object, string> boq;

        public static System.Func<string, bool> bor;

        public static System.Func<object, string> bos;

        public static System.Func<string, bool> bot;

        public static System.Func<System.Windows.Controls.ListBox, bool> bou;

        public static System.Func<FolderChoice, bool> bov;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bow;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), bool> boy;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), string> boz;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), (SearchListItem Item, System.Windows.Controls.Image Art)> bpa;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), object> bpb;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), bool> bpc;

        public static System.Func<(SearchListItem Item, System.Windows.Controls.Image Art), bool> bpd;

        public static System.Func<(Tile Item, System.Windows.Controls.Image Image, string Group, ArtTarget Position), bool> bpe;

        public static System.Func<(Tile Item, System.Windows.Controls.Image Image, string Group, ArtTarget Position), string> bpf;

        public static System.Func<(Tile Item, System.Windows.Controls.Image Image, string Group, ArtTarget Position), ArtTarget> artPosition;

        public static System.Func<System.Windows.Controls.TextBox, bool> isSearchQueryBox;

        public static System.Func<ResultsGrid, bool> isSearchResultsGrid;

        public static System.Func<Button, bool> isKeyboardLanguagePicker;

        public static System.Func<System.Windows.Controls.Primitives.UniformGrid, bool> isKeyboardCharacters;

        public static System.Func<System.Windows.Controls.Grid, bool> isKeyboardActions;

        public static System.Func<System.Windows.Input.TabletDevice, bool> isTouchDevice;

        public static System.Func<Button, bool> showsSearchItem;

        public static System.Func<bool> bpo;

        public static System.Func<Place, bool> isFavoriteAddPage;

        public static System.Func<System.Windows.Input.TabletDevice, bool> isTouchKeyboardDevice;

        public static System.Func<System.Windows.Controls.TextBox, bool> bpr;

        public static System.Func<System.Windows.Controls.ListBox, bool> bps;

        public static System.Func<FolderChoice, string> bpt;

        public static System.Func<FolderChoice, string> bpu;

        public static System.Func<Button, bool> bpv;

        public static System.Func<Button, bool> bpw;

        public static System.Func<Button, bool> bpx;

        public static System.Func<Button, bool> bpy;

        public static System.Func<System.Windows.Controls.ListBox, bool> bpz;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bqa;

        public static System.Func<System.Windows.Rect, double> bqb;

        public static System.Func<System.Windows.Rect, double> bqc;

        public static System.Func<System.Windows.Rect, double> bqd;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bqe;

        public static System.Func<System.Windows.Rect, double> bqf;

        public static System.Func<System.Windows.Controls.Border, bool> bqg;

        public static System.Action bqh;

        public static System.Func<string, bool> isSetAndNotZero;

        public static System.Func<string, bool> isNotEmpty;

        public static System.Func<Tile, EpisodeChoice> toEpisodeChoice;

        public static System.Func<SeasonChoice, bool> isFirstSeason;

        public static System.Func<ManagedCategory, bool> isVisibleCategory;

        public static System.Func<ManagedCategory, bool> isCategoryShown;

        public static System.Func<ManagedCategory, bool> bqo;

        public static System.Func<ManagedCategory, string> categoryName;

        public static System.Func<Button, bool> isEnabledButton;

        public static System.Func<(string From, string To), bool> bqr;

        public static System.Func<(string From, string To, string Name), string> renamedFrom;

        public static System.Func<string, bool> isKnownGroup;

        public static System.Func<string, string, bool> allowAll;

        public static System.Func<ProviderFolder, string> plainFolderName;

        public static System.Func<ProviderFolder, string> providerFolderName;

        public static System.Func<ProviderFolder, string> mergedProviderFolderName;

        public static System.Func<string, bool> isKnownScannedGroup;

        public static System.Action bqz;

        public static System.Func<string, bool> bra;

        public static System.Func<Button, bool> brb;

        public static System.Func<System.Windows.Controls.TextBlock, bool> brc;

        public static System.Func<System.Windows.FrameworkElement, bool> brd;

        public static System.Func<System.Reflection.MethodInfo, bool> bre;

        public static System.Func<FavoriteWallEntry, string> brf;

        public static System.Func<(SavedFavorite Item, SavedFavorite Favorite, object Raw), Tile> brg;

        public static System.Func<object, System.Collections.Generic.IEnumerable<object>> brh;

        public static System.Func<object, string> bri;

        public static System.Func<SavedFavorite, (SavedFavorite Item, SavedFavorite Favorite, object Raw)> brj;

        public static System.Func<SavedFavorite, string> brk;

        public static System.Func<SavedFavorite, string> brl;

        public static System.Func<string, bool> brm;

        public static System.Func<SavedFavorite, (SavedFavorite Item, SavedFavorite Favorite, object Raw)> brn;

        public static System.Func<SavedFavorite, string> bro;

        public static System.Func<SavedFavorite, string> brp;

        public static System.Func<string, bool> brq;

        public static System.Func<(SavedFavorite Item, SavedFavorite Favorite, object Raw), Tile> favoriteTile;

        public static System.Func<Button, bool> brs;

        public static System.Func<SavedFavorite, bool> isLeftoverPatternMovie;

        public static System.Func<System.Windows.Controls.TextBlock, bool> explainsEmptyFolder;

        public static System.Func<SavedFavorite, bool> matchesPatternMovieBeforeAdd;

        public static System.Func<SavedFavorite, bool> matchesAddedPatternMovie;

        public static System.Func<SavedFavorite, bool> matchesRemovedPatternMovie;

        public static System.Func<SavedFavorite, bool> matchesReaddedPatternMovie;

        public static System.Func<string, bool> hasText;

        public static System.Func<League, string> leagueCountry;

        public static System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.List<Listing>>> loadThisMatchday;

        public static System.Func<Listing, bool> hasCrest;

        public static System.Func<Listing, string> competitionName;

        public static System.Func<object, string> bse;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.Text.Json.JsonElement>, string> bsf;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.Text.Json.JsonElement>, System.Text.Json.JsonElement> bsg;

        public static System.Func<HistoryEntry, string> historyKey;

        public static System.Func<(string Key, string Status), bool> bsi;

        public static System.Func<(string Key, string Status), string> bsj;

        public static System.Func<System.Linq.IGrouping<string, (string Key, string Status)>, bool> bsk;

        public static System.Func<System.Linq.IGrouping<string, (string Key, string Status)>, string> bsl;

        public static System.Func<System.Linq.IGrouping<string, (string Key, string Status)>, string> bsm;

        public static System.Func<HistoryEntry, object> bsn;

        public static System.Func<ProtectedRecent, (string Kind, string Arg, string Name)> bso;

        public static System.Func<ProtectedRecent, string> bsp;

        public static System.Func<ProviderFolder, string> bsq;

        public static System.Func<ProviderFolder, string> bsr;

        public static System.Func<System.Windows.Controls.ListBox, bool> isLiveFoldersList;

        public static System.Func<Button, bool> isPageOrFilterButton;

        public static System.Func<System.Windows.Controls.Border, bool> isFolderDivider;

        /// <summary>
        /// Declared as Predicate rather than Func, so it plugs straight into List members such as
        /// Find, FindAll and RemoveAll.
        /// </summary>
        public static System.Predicate<NumberedChannel> isLongLiveChannel;

        public static System.Func<SearchListItem, bool> isWheelStationHit;

        public static System.Func<System.Windows.Controls.TextBlock, bool> showsNoMatches;

        public static System.Func<SearchListItem, bool> isPatternLiveTwoHit;

        public static System.Action doNothing;

        public static System.Func<System.Windows.Controls.Grid, bool> isDiagnosticsViewport;

        public static System.Action contextIdleNoOp;

        public static System.Func<System.Windows.Controls.TextBox, bool> isReadOnlyBox;

        public static System.Func<System.Windows.Controls.CheckBox, bool> btd;

        public static System.Func<string, bool> isNotNull;

        public static System.Func<System.Windows.Controls.PasswordBox, bool> btf;

        public static System.Action btg;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bth;

        public static System.Func<ProviderFolder, string> liveFolderName;

        public static System.Func<string, bool> isNotBlank;

        public static System.Func<ProviderFolder, string> lookupFolderName;

        public static System.Func<ParentFolderRow, bool> isEditable;

        public static System.Func<ParentFolderRow, bool> btm;

        public static System.Func<object, bool> isGalretoTestAccount;

        public static System.Func<Button, bool> isMoreButton;

        public static System.Func<System.Windows.Controls.Grid, bool> isLiveViewport;

        public static System.Func<System.Windows.Controls.ListBox, bool> isFolderList;

        public static System.Action noOp;

        public static System.Func<System.Windows.Controls.ListBox, bool> isFolderListToSelect;

        public static System.Func<FolderChoice, bool> isSportFolderLoaded;

        public static System.Func<FolderChoice, bool> isSportFolderToSelect;

        public static System.Func<string, string> btv;

        public static System.Func<object, TrackChoice> btw;

        public static System.Func<TrackChoice, bool> btx;

        public static System.Func<Button, bool> bty;

        public static System.Func<Button, bool> btz;

        public static System.Func<Button, bool> bua;

        public static System.Func<LibVLCSharp.Shared.MediaTrack, bool> isVideoTrack;

        public static System.Func<byte, bool> isPrintableByte;

        public static System.Func<byte, char> byteToChar;

        public static System.Func<System.Windows.FrameworkElement, bool> bue;

        public static System.Func<System.Windows.FrameworkElement, string> buf;

        public static System.Func<Button, bool> isPageButton;

        public static System.Func<Button, bool> hasTooltipOrFocusVisual;

        public static System.Func<Button, bool> isDisabled;

        public static System.Func<LibVLCSharp.Shared.MediaTrack, bool> buj;

        public static System.Func<System.Text.Json.JsonElement, string> profileId;

        public static System.Func<System.Text.Json.JsonProperty, string> libraryName;

        public static System.Func<System.Text.Json.JsonProperty, System.Text.Json.JsonElement> libraryValue;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> manualCodeKey;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> manualCodeValue;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> managedCodeKey;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> managedCodeValue;

        public static System.Func<object, PanelAccount> bur;

        public static System.Func<object, bool> bus;

        public static System.Func<HistoryEntry, System.DateTime> entryTime;

        public static System.Func<HistoryEntry, bool> isProtectedRecent;

        public static System.Func<HistoryEntry, bool> holdsProtectedRecent;

        public static System.Func<System.Windows.Controls.Primitives.UniformGrid, bool> buw;

        public static System.Func<System.Windows.Controls.Primitives.UniformGrid, bool> bux;

        public static System.Func<Button, string> buy;

        public static System.Action buz;

        public static System.Func<Button, bool> bva;

        public static System.Func<object, object> bvb;

        public static System.Func<string, bool> isServerReport;

        public static System.Func<System.Collections.Generic.IReadOnlyList<RelayAccount>> noRelayAccounts;

        public static System.Func<System.Windows.Controls.Grid, bool> bve;

        public static System.Func<Button, bool> isFavoritesAction;

        public static System.Func<Button, bool> hasOrbit;

        public static System.Action applicationIdleNoOp;

        public static System.Func<Button, AccentOrbit> orbitOf;

        public static System.Func<bool, bool> bvj;

        public static System.Func<int, string> folderLabel;

        public static System.Func<System.Windows.Controls.ListBox, bool> isParentalFolderList;

        public static System.Func<System.Windows.Controls.TextBlock, bool> showsText;

        public static System.Func<System.Windows.Controls.TextBlock, string> blockText;

        public static System.Func<(string kind, System.DateTimeOffset req, System.DateTimeOffset done, object u), System.DateTimeOffset> requestedAt;

        public static System.Func<Button, bool> bvp;

        public static System.Func<Button, bool> bvq;

        public static System.Func<SelectorSpotlight, bool> isVisibleSpotlight;

        public static System.Action bvs;

        public static System.Func<object, bool> bvt;

        public static System.Func<object, bool> bvu;

        public static System.Func<Place, bool> bvv;

        public static System.Func<System.Windows.FrameworkElement, bool> bvw;

        public static System.Func<System.Windows.FrameworkElement, bool> bvx;

        public static System.Func<System.Windows.Controls.Control, bool> bvy;

        public static System.Func<int, int> bvz;

        public static System.Func<System.Windows.Controls.TextBlock, string> bwa;

        public static System.Func<System.Windows.Controls.Border, bool> bwb;

        public static System.Func<System.Windows.Controls.TextBox, bool> bwc;

        public static System.Func<Place, bool> bwd;

        public static System.Func<Place, bool> bwe;

        public static System.Func<System.Windows.DependencyObject, bool> bwf;

        public static System.Func<string> bwg;

        public static System.Action<System.Exception> bwh;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bwi;

        public static System.Func<Profile, bool> bwj;

        public static System.Func<Profile, string> bwk;

        public static System.Func<HistoryEntry, string> bwl;

        public static System.Func<System.Windows.Controls.MenuItem, System.Collections.Generic.IEnumerable<System.Windows.Controls.MenuItem>> subMenuItems;

        public static System.Func<Button, bool> isOpenAccountButton;

        public static System.Func<int, Profile> bwo;

        public static System.Func<object, bool> bwp;

        public static System.Func<UIElement, bool> bwq;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.DateTimeOffset>, bool> bwr;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.DateTimeOffset>, string> bws;

        public static System.Func<System.Windows.Controls.CheckBox, bool> bwt;

        public static System.Func<System.Windows.Controls.CheckBox, bool> isTicked;

        public static System.Func<System.Windows.Controls.CheckBox, string> checkBoxTag;

        public static System.Func<System.Windows.Controls.ListBox, bool> bww;

        public static System.Func<FolderChoice, bool> bwx;

        public static System.Func<FolderChoice, bool> bwy;

        public static System.Func<FolderChoice, bool> bwz;

        public static System.Func<Button, bool> bxa;

        public static System.Func<Button, bool> bxb;

        public static System.Func<Button, bool> bxc;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxd;

        public static System.Func<Button, bool> bxe;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxf;

        public static System.Func<(string Kind, string Arg, string Name), (string Arg, string Name)> bxg;

        public static System.Func<int, Listing> bxh;

        public static System.Func<int, Profile> bxi;

        public static System.Func<Button, bool> bxj;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxk;

        public static System.Func<Button, bool> bxl;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxm;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxn;

        public static System.Func<System.Windows.Controls.Primitives.UniformGrid, bool> bxo;

        public static System.Func<System.Windows.Controls.Primitives.UniformGrid, bool> bxp;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxq;

        public static System.Func<Button, bool> bxr;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxs;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxt;

        public static System.Func<Button, bool> bxu;

        public static System.Func<FeedTrace, int> bxv;

        public static System.Func<System.Windows.Controls.TextBlock, bool> bxw;

        public static System.Func<Button, bool> bxx;

        public static System.Func<string, bool> bxy;

        public static System.Func<System.Windows.Controls.Grid, bool> bxz;

        public static System.Action bya;

        public static System.Action byb;

        public static System.Func<SeasonChoice, bool> isSecondSeason;

        public static System.Func<EpisodeChoice, bool> isSecondEpisode;

        public static System.Func<EpisodeChoice, bool> isThirdEpisode;

        public static System.Func<System.Windows.Controls.TextBox, bool> byf;

        public static System.Func<Button, bool> byg;

        public static System.Func<System.Windows.Controls.ListBox, bool> byh;

        public static System.Func<System.Windows.Controls.Image, bool> byi;

        public static System.Func<Button, bool> byj;

        public static System.Func<System.Windows.Controls.Grid, bool> byk;

        public static System.Func<System.Windows.Controls.TextBlock, bool> byl;

        /// <summary>
        /// An event handler slot rather than a Func, matching SwallowDoubleClick's signature so it
        /// can be attached to a mouse button event such as MouseDown or PreviewMouseLeftButtonDown.
        /// </summary>
        public static System.Windows.Input.MouseButtonEventHandler swallowDoubleClick;

        public static System.Func<Tile, object> byn;

        /// <summary>
        /// object.Equals compares a string Tag by value, so only a Tag that is the string "active"
        /// matches. A null Tag, or a Tag of any other type, returns false rather than throwing;
        /// IsActiveTag below uses the same test.
        /// </summary>
        internal bool IsActivePage(Button b) => Equals(b.Tag, "active");

        internal string FolderKey(FolderChoice f) => f.Key;

        internal string PinFolderName(ProviderFolder f) => f.Name;

        /// <summary>
        /// Prefixes the folder id with "id:", so an Id of 42 gives "id:42", while PinFolderName
        /// returns the bare name.
        /// </summary>
        internal string PinFolderId(ProviderFolder f) => "id:" + f.Id;

        internal string TitleCategory(ProviderTitle x) => x.Category;

        internal string DirectoryFolderName(ProviderFolder f) => f.Name;

        internal string ShownFolderName(ProviderFolder f) => f.Name;

        internal string ChosenFolderKey(FolderChoice f) => f.Key;

        /// <summary>
        /// True when LiveMap.Missing reports the tile's group. IsKnownGroup and IsKnownScannedGroup
        /// apply the negation of the same test to a bare group name.
        /// </summary>
        internal bool HasMissingGroup(Tile x) => LiveMap.Missing(x.Group);

        /// <summary>
        /// True while the pointer is over the button or while it holds keyboard focus; either one
        /// alone is enough.
        /// </summary>
        internal bool IsHoveredOrFocused(Button b) => b.IsMouseOver || b.IsKeyboardFocused;

        internal bool IsActiveTag(Button b) => Equals(b.Tag, "active");

        /// <summary>
        /// A non-empty SeriesKey selects Show as the label, and an empty one selects Name. A tile
        /// with SeriesKey "s1", Show "Alpha" and Name "Alpha 1x02" is labelled "Alpha". A null
        /// SeriesKey is not equal to "", so it also selects Show.
        /// </summary>
        internal SearchListItem ToSearchListItem(Tile t) =>
            new SearchListItem(t, t.SeriesKey != "" ? t.Show : t.Name);

        internal ArtTarget ArtPosition((Tile Item, System.Windows.Controls.Image Image, string Group, ArtTarget Position) c) => c.Position;

        /// <summary>
        /// Tests the Tag's runtime type, so a null Tag or any other object returns false.
        /// </summary>
        internal bool ShowsSearchItem(Button b) => b.Tag is SearchListItem;

        /// <summary>
        /// Exact, case-sensitive match on the page name.
        /// </summary>
        internal bool IsFavoriteAddPage(Place p) =>
            p.Page == "favorite-add-profiles";

        /// <summary>
        /// Only the exact strings "" and "0" are rejected. "00", " " and null all return true.
        /// </summary>
        internal bool IsSetAndNotZero(string v) => v != "" && v != "0";
        /// <summary>
        /// Compares against "" only, so null and whitespace-only strings both count as not empty;
        /// HasText behaves the same way.
        /// </summary>
        internal bool IsNotEmpty(string v) => v != "";

        /// <summary>
        /// Matches Number 1 only; a season numbered 0 or 2 does not match.
        /// </summary>
        internal bool IsFirstSeason(SeasonChoice x) => x.Number == 1;
        /// <summary>
        /// IsVisibleCategory and IsCategoryShown both return the same Visible flag.
        /// </summary>
        internal bool IsVisibleCategory(ManagedCategory f) => f.Visible;
        internal bool IsCategoryShown(ManagedCategory f) => f.Visible;
        internal string CategoryName(ManagedCategory s) => s.Name;
        internal bool IsEnabledButton(Button b) => b.IsEnabled;

        /// <summary>
        /// Returns the old name from a rename triple; To and Name are ignored.
        /// </summary>
        internal string RenamedFrom((string From, string To, string Name) x) => x.From;

        internal bool IsKnownGroup(string g) => !LiveMap.Missing(g);
        /// <summary>
        /// Ignores both arguments and returns true for every pair, so any filter built on it keeps
        /// all items.
        /// </summary>
        internal bool AllowAll(string a, string b) => true;

        internal string PlainFolderName(ProviderFolder f) => f.Name;
        internal string ProviderFolderName(ProviderFolder c) => c.Name;
        internal string MergedProviderFolderName(ProviderFolder c) => c.Name;
        internal bool IsKnownScannedGroup(string g) => !LiveMap.Missing(g);

        /// <summary>
        /// Builds a Tile from a favorite. The raw object is passed through, the favorite's Title
        /// fills both the second and sixth arguments, and Group comes from the favorite. The logo
        /// is what Txt returns for the raw object's "Logo" entry. The remaining arguments are fixed
        /// as an empty string, two zeros and false.
        /// </summary>
        internal Tile FavoriteTile((SavedFavorite Item, SavedFavorite Favorite, object Raw) x) => new(x.Raw, x.Favorite.Title, x.Favorite.Group, Txt(x.Raw, "Logo"), "", x.Favorite.Title, 0, 0, false);

        /// <summary>
        /// The three Pattern Movie matchers share one body. Both Kind and Title must match exactly
        /// under C#'s ordinal string equality, so "movie", or a title with a trailing space, fails.
        /// </summary>
        internal bool MatchesAddedPatternMovie(SavedFavorite r) => r.Kind == "Movie" && r.Title == "Pattern Movie";
        internal bool MatchesRemovedPatternMovie(SavedFavorite r) => r.Kind == "Movie" && r.Title == "Pattern Movie";
        internal bool MatchesReaddedPatternMovie(SavedFavorite r) => r.Kind == "Movie" && r.Title == "Pattern Movie";
        internal bool HasText(string s) => s != "";
        /// <summary>
        /// Passes the caller's token straight to Metadata.Get along with the fixed "matchday" and
        /// "this" arguments, so a caller stops the load by cancelling that token.
        /// </summary>
        internal System.Threading.Tasks.Task<System.Collections.Generic.List<Listing>> LoadThisMatchday(System.Threading.CancellationToken t) => Metadata.Get("matchday", "this", t);

        /// <summary>
        /// An empty Crest counts as no crest. A null Crest is not equal to "", so it counts as
        /// present.
        /// </summary>
        internal bool HasCrest(Listing r) => r.Crest != "";

        internal string CompetitionName(Listing r) => r.Competition;
        internal string HistoryKey(HistoryEntry e) => e.Key;

        internal void DoNothing() { }

        internal bool IsNotNull(string x) => x != null;

        internal string LiveFolderName(ProviderFolder x) => x.Name;
        /// <summary>
        /// Trims before comparing, so whitespace-only text is rejected. A null value throws here,
        /// unlike IsNotNull, which only tests for null.
        /// </summary>
        internal bool IsNotBlank(string x) => x.Trim() != "";

        internal string LookupFolderName(ProviderFolder c) => c.Name;

        internal bool IsEditable(ParentFolderRow f) => f.Editable;

        /// <summary>
        /// Reads the Name entry through Txt and compares it with one fixed account name,
        /// case-sensitively.
        /// </summary>
        internal bool IsGalretoTestAccount(object a) => Txt(a, "Name") == "GALRETO test";

        /// <summary>
        /// AutomationProperties.GetName returns an empty string for an element with no name set, so
        /// unnamed buttons never match. IsLiveViewport, IsFolderList and IsParentalFolderList find
        /// their controls the same way.
        /// </summary>
        internal bool IsMoreButton(Button b) => System.Windows.Automation.AutomationProperties.GetName(b) == "More";

        internal bool IsLiveViewport(Grid g) => System.Windows.Automation.AutomationProperties.GetName(g) == "Live video viewport";

        internal bool IsFolderList(System.Windows.Controls.ListBox x) => System.Windows.Automation.AutomationProperties.GetName(x) == "Folders";

        internal void NoOp() { }

        /// <summary>
        /// Same test as IsFolderList: both match a ListBox whose automation name is exactly
        /// "Folders".
        /// </summary>
        internal bool IsFolderListToSelect(System.Windows.Controls.ListBox x) => System.Windows.Automation.AutomationProperties.GetName(x) == "Folders";

        /// <summary>
        /// IsSportFolderLoaded and IsSportFolderToSelect share this exact, case-sensitive test on
        /// Key.
        /// </summary>
        internal bool IsSportFolderLoaded(FolderChoice f) => f.Key == "Sport";

        internal bool IsSportFolderToSelect(FolderChoice f) => f.Key == "Sport";

        /// <summary>
        /// GetAutomationId returns an empty string when no id is set, and that fails the prefix
        /// test. The ordinal comparison is case-sensitive, so "page-2" matches and "Page-2" does
        /// not.
        /// </summary>
        internal bool IsPageButton(Button b) =>
            System.Windows.Automation.AutomationProperties.GetAutomationId(b).StartsWith("page-", System.StringComparison.Ordinal);
        /// <summary>
        /// True when any one of three holds: ToolTipService reports tooltips enabled for the
        /// button, a tooltip object is set, or a focus visual style is set.
        /// </summary>
        internal bool HasTooltipOrFocusVisual(Button b) =>
            ToolTipService.GetIsEnabled(b) || b.ToolTip != null || b.FocusVisualStyle != null;
        /// <summary>
        /// The negation of IsEnabledButton.
        /// </summary>
        internal bool IsDisabled(Button b) => !b.IsEnabled;

        internal System.DateTime EntryTime(HistoryEntry e) => e.At;
        /// <summary>
        /// IsProtectedRecent and HoldsProtectedRecent are the same runtime type test; a null Item
        /// gives false.
        /// </summary>
        internal bool IsProtectedRecent(HistoryEntry e) => e.Item is ProtectedRecent;
        internal bool HoldsProtectedRecent(HistoryEntry e) => e.Item is ProtectedRecent;

        /// <summary>
        /// Requires the exact prefix, including the space after the colon. "Server: up" matches,
        /// while "Server:up" and "server: up" do not. A null string throws.
        /// </summary>
        internal bool IsServerReport(string x) => x.StartsWith("Server: ", System.StringComparison.Ordinal);

        /// <summary>
        /// Array.Empty returns one shared zero-length array, so repeated calls allocate nothing,
        /// and callers get an empty list rather than null.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<RelayAccount> NoRelayAccounts() => System.Array.Empty<RelayAccount>();

        /// <summary>
        /// Index 3 gives "Folder 3", with no padding or offset applied.
        /// </summary>
        internal string FolderLabel(int i) => "Folder " + i;
        internal bool IsParentalFolderList(System.Windows.Controls.ListBox x) =>
            System.Windows.Automation.AutomationProperties.GetName(x) == "Parental folders";
        /// <summary>
        /// Both conditions must hold. IsVisible is false for a TextBlock that is collapsed, hidden,
        /// not in the visual tree or inside a hidden parent, and null or empty text is rejected
        /// even when the block is visible.
        /// </summary>
        internal bool ShowsText(System.Windows.Controls.TextBlock t) => t.IsVisible && !string.IsNullOrEmpty(t.Text);
        internal string BlockText(System.Windows.Controls.TextBlock t) => t.Text;
        /// <summary>
        /// Picks the request time from the timing tuple, not the completion time.
        /// </summary>
        internal System.DateTimeOffset RequestedAt((string kind, System.DateTimeOffset req, System.DateTimeOffset done, object u) x) => x.req;

        /// <summary>
        /// Content must be the string itself. A button whose Content is a TextBlock or other
        /// element showing the same words does not match.
        /// </summary>
        internal bool IsOpenAccountButton(Button b) => Equals(b.Content, "Open Account");
        /// <summary>
        /// IsChecked is nullable, so the indeterminate state, which is null, counts as not ticked.
        /// </summary>
        internal bool IsTicked(System.Windows.Controls.CheckBox f) =>
            f.IsChecked.GetValueOrDefault();
        /// <summary>
        /// A direct cast. A null Tag yields null, but a Tag of any non-string type throws
        /// InvalidCastException.
        /// </summary>
        internal string CheckBoxTag(System.Windows.Controls.CheckBox f) =>
            (string)f.Tag;

        /// <summary>
        /// ClickCount is 1 on the first press and 2 on the second press of a double click. Every
        /// press after the first is marked handled, so handlers that do not ask for handled events
        /// skip it, while the first press passes through untouched.
        /// </summary>
        internal void SwallowDoubleClick(object a, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// State shared by the operations of one sync run: whether the run was forced, and the Skin
    /// that owns it. SyncOperation reads both in CancelWhenLost.
    /// </summary>
    private sealed class SyncRun
    {
        public bool force;

        public Skin owner;
    }

    /// <summary>
    /// Per-operation state for one sync item: the id it syncs, the identity key expected for that
    /// id, the token it watches, the source that cancels its work, and the run it belongs to.
    /// </summary>
    private sealed class SyncOperation
    {
        public string id;

        public System.Threading.CancellationToken token;

        public string key;

        public System.Threading.CancellationTokenSource operation;

        public SyncRun run;

        /// <summary>
        /// Checks three things in order and stops at the first failure: the token has not been
        /// cancelled, the owner still lists the id among SyncIds, and SyncIdentity for that id
        /// still equals key. If the id was dropped or now maps to another identity, the operation
        /// is no longer current.
        /// </summary>
        internal bool IsCurrent() => !token.IsCancellationRequested && run.owner.SyncIds().Contains(id) &&
                                  run.owner.SyncIdentity(id) == key;

        /// <summary>
        /// Has the EventHandler signature, so it can be hooked to a timer tick or any similar event
        /// to recheck the operation each time that event fires.
        /// </summary>
        internal void CancelWhenLost(object a, System.EventArgs b)
        {
            // && binds tighter than ||, so this reads !IsCurrent() || (!force && (busy || budget
            // unavailable)). An operation that is no longer current is cancelled even in a forced
            // run. A current one is cancelled only when the run is unforced and catalog playback
            // is busy or catalogBudget reports nothing available. For example, with force true,
            // playback busy and the operation still current, nothing is cancelled.
            if (!IsCurrent() || !run.force && (run.owner.CatalogPlaybackBusy() ||
                                         !run.owner.catalogBudget.Available()))
            {
                // Calling Cancel again on a CancellationTokenSource that is already cancelled and
                // not disposed has no further effect, so repeated event firings are harmless.
                operation.Cancel();
            }
        }
    }

    /// <summary>
    /// Settings for one section sync pass: the active section name, the section directory and live
    /// login it reads from, whether it is a full pass, and its cancellation token.
    /// </summary>
    private sealed class SectionSyncPass
    {
        public string active;

        public (SectionDirectory sections, LiveLogin live) source;

        public bool full;

        public System.Threading.CancellationToken ct;

        public System.Func<string, bool> matchesActive;

        /// <summary>
        /// An active value of "replays" is compared as "live", so during a replays pass only "live"
        /// matches and "replays" itself does not. Any other active value must equal s exactly; a
        /// null active matches only a null s.
        /// </summary>
        internal bool MatchesActive(string s) => s == (active == "replays" ? "live" : active);
    }

    /// <summary>
    /// Pairs one section kind with the pass it belongs to, so a task per kind can be started from
    /// the same pass settings.
    /// </summary>
    private sealed class SectionKindSync
    {
        public string kind;

        public SectionSyncPass pass;

        /// <summary>
        /// Sends the negation of full as the second argument: a full pass sends false and a partial
        /// pass sends true. The pass's token is passed along for cancellation.
        /// </summary>
        internal System.Threading.Tasks.Task<bool> SyncKind() => pass.source.sections.SyncSection(kind, !pass.full, pass.ct);
    }

    /// <summary>
    /// Polls the owner's window until a condition holds, and names the section in the error if it
    /// never does.
    /// </summary>
    private sealed class SectionWaiter
    {
        public string section;

        public Skin owner;

        /// <summary>
        /// Must run on the window's UI thread, because UpdateLayout is called there. When awaited
        /// from that thread, each loop resumes on it after the delay.
        /// </summary>
        internal async System.Threading.Tasks.Task WaitUntil(
            System.Func<bool> condition,
            string failure)
        {
            // At most 640 attempts with 40 ms between them, so it waits about 25.6 seconds plus
            // layout time before giving up.
            for (var i = 0; i < 640; i++)
            {
                // Forces pending measure and arrange passes, so the condition sees current sizes
                // and visibility rather than values from before the last change.
                owner.window.UpdateLayout();
                // The condition is checked before the first delay, so one that already holds
                // returns at once without waiting.
                if (condition())
                {
                    return;
                }

                await System.Threading.Tasks.Task.Delay(40);
            }

            // The message is the section, a colon and a space, then the failure text, e.g. "live:
            // list did not load".
            throw new System.Exception(section + ": " + failure);
        }
    }

    /// <summary>
    /// Drives a folder ListBox by key and checks its folder header against the list's item count.
    /// The waiter supplies the section name for errors and the owner whose home deck is searched.
    /// </summary>
    private sealed class FolderListProbe
    {
        public System.Windows.Controls.ListBox list;

        public int visible;

        public SectionWaiter waiter;

        /// <summary>
        /// Raises only the tunneling PreviewKeyDown event, routed from the root down to the list.
        /// No KeyDown follows, so only preview handlers see the key. PresentationSource.FromVisual
        /// returns null when the list is not connected to a window.
        /// </summary>
        internal void SendKey(System.Windows.Input.Key key) =>
            list.RaiseEvent(new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice,
                System.Windows.PresentationSource.FromVisual(list),
                System.Environment.TickCount,
                key) { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent });

        internal void CheckFolderHeader(int index)
        {
            // Index 0 is shown as "ALL". Every other index is shown as its number.
            // The total leaves out one item, so a list of 5 items at index 2 expects "FOLDERS   2
            // / 4", with three spaces after the word. At index 0 it expects "FOLDERS   ALL / 4".
            var want = "FOLDERS   " + (index == 0 ? "ALL" : index.ToString()) + " / " +
                       (list.Items.Count - 1);
            // Both places must show the same text: the list's automation help text, and at least
            // one visible TextBlock among the elements Logical returns for the home deck. If
            // either is missing or different, the check throws.
            if (System.Windows.Automation.AutomationProperties.GetHelpText(list) != want ||
                !Logical(waiter.owner.home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(
                    t => t.IsVisible && t.Text == want))
            {
                throw new System.Exception(waiter.section + ": wrong folder header, expected " + want);
            }
        }
    }
}
