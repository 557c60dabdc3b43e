/*
 * Partial Skin members that load a playlist section's folder names, bind folder-lock checkboxes to
 * options, run a PIN prompt and rebuild the player's tool rows. FillPlaylistFolders merges
 * provider folders with group names taken from saved rows, and it rechecks that the source is
 * still allowed after its awaits. PinPrompt holds the state of a prompt that waits in a dispatcher
 * frame until Finish ends it. ToolRows reuses existing elements by Uid and sends each button
 * through owner.toolCommands, so a click always runs the latest closure for that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PrilaTra
{
    sealed partial class Skin
    {
        /// <summary>
        /// Provider folders come first when a cached provider exists; a non-refusal failure there
        /// is kept as a note instead of aborting. Saved rows are then tried in order: the current
        /// successful read, a plain-source recovery, then SavedRows. A later failure note replaces
        /// an earlier one. A hard refusal falls through to the outer catch, which shows a retry
        /// hint.
        /// </summary>
        async Task FillPlaylistFolders(Place p, string section, WrapPanel panel, CancellationToken ct, Action<List<string>, List<ProviderFolder>, string> fillPlaylistFoldersList, Action reload)
        {
            try
            {
                List<ProviderFolder> rows = new List<ProviderFolder>();
                List<string> titles = new List<string>();
                string note = null;
                var cached = ProviderFor(p.Id);
                if (cached != null)
                {
                    try
                    {
                        rows = await cached.Value.Item1.Folders(section, false, ct);
                        ct.ThrowIfCancellationRequested();
                        BindParentNames(p.Id, section, rows);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(ex)) { note = SectionDirectory.Summary(ex); }
                }
                // Checked before the saved-row awaits so a hidden or expired source never has its
                // rows read.
                if (!FavoriteSourceAllowed(p.Id))
                {
                    fillPlaylistFoldersList(new List<string>(), new List<ProviderFolder>(), L("This playlist is hidden or expired.", "این پلی\u200Cلیست مخفی یا منقضی است."));
                    return;
                }
                IEnumerable saved = Successful(CurrentRead(p.Id));
                if (saved == null && PlainFavoriteSource(p.Id))
                {
                    try { saved = await RecoverPlain(p.Id, ct); }
                    catch (Exception ex) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(ex)) { note = SectionDirectory.Summary(ex); }
                }
                if (saved == null) saved = await SavedRows(p.Id, ct);
                if (saved != null)
                {
                    // Filtering runs on the thread pool and honours ct per row, so a long saved
                    // list neither blocks the UI nor outlives a cancel.
                    List<string> g = await Task.Run(delegate
                    {
                        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        List<string> local = new List<string>();
                        foreach (object row in saved)
                        {
                            ct.ThrowIfCancellationRequested();
                            string name = ParentGroup(row);
                            // seen.Add is last, so only names that pass the section and Missing
                            // tests are recorded; duplicates differing only in case are dropped.
                            if (ParentalPolicy.Section(ParentKind(row)) == section && !ParentalPolicy.Missing(name) && seen.Add(name)) local.Add(name);
                        }
                        return local;
                    }, ct);
                    titles = g;
                }
                ct.ThrowIfCancellationRequested();
                // A network await may span a provider delete/switch. Never resurrect
                // or republish titles for the source the user no longer has open.
                if (!FavoriteSourceAllowed(p.Id))
                {
                    fillPlaylistFoldersList(new List<string>(), new List<ProviderFolder>(), L("This playlist is hidden or expired.", "این پلی\u200Cلیست مخفی یا منقضی است."));
                    return;
                }
                // Provider names come before titles and Distinct keeps the first occurrence, so
                // provider casing wins: rows "News" plus titles "news", "Sports" gives ["News",
                // "Sports"]. Blank names are dropped.
                List<string> visible = rows.Select(x => x.Name).Concat(titles).Where(x => x.Trim() != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                fillPlaylistFoldersList(visible, rows, note);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // A failure raced by a cancel leaves the panel alone, because a newer load may
                // already own it.
                if (ct.IsCancellationRequested) return;
                panel.Children.Clear();
                Hint(panel, L("Folders unavailable: ", "پوشه\u200Cها در دسترس نیستند: ") + SectionDirectory.Summary(ex.GetBaseException()));
                // Retry calls the caller's reload instead of this method, so the caller rebuilds
                // the whole view.
                panel.Children.Add(Choice(L("Retry", "تلاش دوباره"), delegate { reload(); }, null));
            }
        }

        static void FocusFirstButton(StackPanel content)
        {
            content.Children.OfType<Button>().FirstOrDefault()?.Focus();
        }

        /// <summary>
        /// Falls back to home when the source is no longer allowed, instead of opening locks for a
        /// source that is gone.
        /// </summary>
        void OpenChannelLocks(string id)
        {
            if (FavoriteSourceAllowed(id))
            {
                Enter(new Place("channel-locks", id, "live"));
                return;
            }
            ShowHome();
        }

        void SwitchFolderTab(Place p, string section, string id)
        {
            // Replacing only on a real change avoids re-entering the place the user is already on.
            if (section != id) Replace(p with { Tab = id });
        }

        /// <summary>
        /// Returns the checkbox handler for individual rows and wires the bulk button. Both share
        /// setOne, which updates options in memory; every path then saves and refreshes the bulk
        /// label.
        /// </summary>
        RoutedEventHandler BindFolderLocks(Place p, string section, CancellationToken ct, ILookup<string, ProviderFolder> byName, ParentFolderRow[] editable, Button bulk)
        {
            Action<string, bool> setOne = delegate(string name, bool on)
            {
                // Adult folders are skipped, so their lock state can't be changed here.
                if (ParentalPolicy.Adult(name)) return;
                string folder = ParentalPolicy.Folder(p.Id, section, name);
                if (on) options.LockedFolders.Add(folder);
                else options.LockedFolders.Remove(folder);
                // Any grant for the folder is dropped on both lock and unlock, so an earlier grant
                // does not outlast a change.
                folderGrants.Remove(folder);
                // A name with no provider folder yields an empty group from the lookup, so
                // title-only rows change LockedFolders alone.
                foreach (ProviderFolder r in byName[name])
                {
                    string remote = ParentalPolicy.Remote(p.Id, section, r.Id);
                    if (on) options.ParentFolderIds[remote] = name;
                    else options.ParentFolderIds.Remove(remote);
                }
            };
            // With no editable rows this is false, so the bulk button reads "Lock all folders".
            Func<bool> allLocked = delegate { return editable.Length > 0 && editable.All(r => r.Locked); };
            Action refreshAll = delegate { bulk.Content = allLocked() ? L("Unlock all folders", "باز کردن همهٔ پوشه\u200Cها") : L("Lock all folders", "قفل همهٔ پوشه\u200Cها"); AutomationProperties.SetName(bulk, (string)bulk.Content); };
            bulk.Click += delegate
            {
                // If any editable row is unlocked all get locked; only when every row is locked
                // does the click unlock them all.
                bool want = !allLocked();
                foreach (ParentFolderRow r in editable) { setOne(r.Name, want); r.Set(want); }
                options.Save(); snapshot = ""; refreshAll();
            };
            refreshAll();
            return delegate(object sender, RoutedEventArgs e)
            {
                if (ct.IsCancellationRequested) return;
                // The handler sits on a container, so the row comes from the clicked CheckBox's
                // DataContext; clicks from other elements or read-only rows are ignored.
                ParentFolderRow r = (e.OriginalSource as CheckBox)?.DataContext as ParentFolderRow;
                if (r == null || !r.Editable) return;
                bool want = !r.Locked;
                setOne(r.Name, want);
                r.Set(want);
                options.Save();
                snapshot = "";
                refreshAll();
            };
        }

        /// <summary>
        /// State for one PIN prompt. setup selects the create-and-confirm flow; otherwise Submit
        /// checks the entry against the stored PIN with a shared backoff.
        /// </summary>
        sealed class PinPrompt
        {
            public Skin owner;
            public bool finished;
            public bool accepted;
            public DispatcherFrame frame;
            public PasswordBox box;
            public bool setup;
            public TextBlock error;
            public string first;
            public TextBlock title;
            public TextBlock hint;

            /// <summary>
            /// Only the first call counts, so a window close after a successful Submit cannot turn
            /// accepted back to false. Clearing Continue ends the dispatcher frame that waits on
            /// the prompt.
            /// </summary>
            public void Finish(bool ok)
            {
                if (finished) return;
                finished = true;
                accepted = ok;
                frame.Continue = false;
            }

            public void Append(string v)
            {
                // Input past MaxLength is dropped, not truncated.
                if (box.Password.Length < box.MaxLength) box.Password += v;
                box.Focus();
            }

            public void Press(string k)
            {
                // "Clear" empties the box and "⌫" removes the last character; any other key is
                // appended as typed.
                if (k == "Clear") box.Clear();
                else if (k == "⌫")
                {
                    if (box.Password.Length > 0)
                    {
                        string current = box.Password;
                        box.Password = current.Substring(0, current.Length - 1);
                    }
                }
                else Append(k);
                box.Focus();
            }

            public void Submit()
            {
                string pin = ParentalPolicy.Digits(box.Password);
                // Setup needs at least four digits, a check needs at least one.
                if (!pin.All(char.IsAsciiDigit) || pin.Length < (setup ? 4 : 1))
                {
                    error.Text = owner.L("Enter the numeric PIN.", "رمز عددی را وارد کنید.");
                    box.Focus();
                    return;
                }
                if (setup)
                {
                    if (pin.Length != 4) return;
                    // The first valid entry is only remembered, and the box is reset for the
                    // confirmation entry.
                    if (first == null)
                    {
                        first = pin;
                        box.Clear();
                        title.Text = owner.L("Confirm parental PIN", "تأیید رمز والدین");
                        hint.Text = owner.L("Enter the same four digits again.", "همان چهار رقم را دوباره وارد کنید.");
                        error.Text = "";
                        box.Focus();
                        return;
                    }
                    if (pin != first)
                    {
                        // A mismatch discards the first entry, so the user restarts with a new PIN
                        // rather than retrying the confirmation.
                        first = null;
                        box.Clear();
                        title.Text = owner.L("Set parental PIN", "تنظیم رمز والدین");
                        error.Text = owner.L("PINs did not match. Enter a new PIN.", "رمزها یکسان نیستند. دوباره وارد کنید.");
                        box.Focus();
                        return;
                    }
                    string oldSalt = owner.options.PinSalt;
                    string oldHash = owner.options.PinHash;
                    try
                    {
                        owner.options.SetPin(pin);
                        owner.options.Save();
                        // The PIN is re-read from storage to confirm the save; any failure
                        // restores the previous salt and hash in memory and leaves the prompt
                        // open.
                        if (!Options.Read().CheckPin(pin)) throw new IOException("PIN was not saved.");
                    }
                    catch
                    {
                        owner.options.PinSalt = oldSalt;
                        owner.options.PinHash = oldHash;
                        error.Text = owner.L("Could not save PIN.", "رمز ذخیره نشد.");
                        return;
                    }
                }
                else
                {
                    // pinNext and pinFails are static, so the backoff covers every prompt, not
                    // just this one.
                    if (Environment.TickCount64 < Skin.pinNext)
                    {
                        error.Text = owner.L("Wait before trying again.", "کمی صبر کنید و دوباره تلاش کنید.");
                        return;
                    }
                    if (!owner.options.CheckPin(pin))
                    {
                        Skin.pinFails++;
                        // Delay starts at the third failure and doubles: 3 fails gives 1000 ms, 4
                        // gives 2000, 7 gives 16000, and from 8 on the 32000 shift is capped at
                        // 30000.
                        if (Skin.pinFails >= 3) Skin.pinNext = Environment.TickCount64 + Math.Min(30000L, 1000L << Math.Min(5, Skin.pinFails - 3));
                        error.Text = owner.L("Incorrect PIN.", "رمز نادرست است.");
                        box.Clear();
                        box.Focus();
                        return;
                    }
                }
                // Both a good check and a finished setup reset the backoff before the prompt
                // closes.
                Skin.pinFails = 0;
                Skin.pinNext = 0L;
                Finish(true);
            }

            public void Cancel()
            {
                Finish(false);
            }

            public void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Enter only submits while the box has focus, so Enter on a keypad button still
                // clicks that button.
                if (e.Key == Key.Enter && Keyboard.FocusedElement == box)
                {
                    e.Handled = true;
                    Submit();
                }
            }

            public void OnClosed(object sender, EventArgs e)
            {
                Finish(false);
            }
        }

        static void QaStep(List<string> report, string qaRoot, string line)
        {
            report.Add(line);
            // Each line is appended to steps.txt as it happens, so the file keeps the steps even
            // if the run stops early.
            File.AppendAllText(Path.Combine(qaRoot, "steps.txt"), line + Environment.NewLine);
        }

        static bool TaggedWith(Button b, string id)
        {
            // object.Equals compares string tags by value; a null tag only matches a null id.
            return object.Equals(b.Tag, id);
        }

        static bool TileButton(Button b, string name)
        {
            return b.IsEnabled && b.Tag is Tile tile && tile.Name == name;
        }

        /// <summary>
        /// Throws instead of returning a flag. The route is captured before the await and compared
        /// again after it, so a source switch during the gate read throws "Playlist source
        /// changed".
        /// </summary>
        async Task RequireStreamStatus(string id, string identity, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            PlaylistStatusRoute expected = StatusRoute(id);
            if (Account(id) == null || expected.Identity != identity) throw new IOException("Playlist source changed");
            // A protected route that is eligible but not ready counts as paused.
            if (expected.Protected && !expected.Ready && expected.Eligible) throw new IOException("Protected route paused");
            CatalogAccessState state = await CatalogAccountGate.Read(expected, false, home.CheckSyncStatus, ct, false);
            // Restricted is raised as a 403 HttpRequestException, so callers can treat it like a
            // server refusal.
            if (state == CatalogAccessState.Restricted) throw new HttpRequestException("Playlist account restricted", null, HttpStatusCode.Forbidden);
            if (!StatusRoute(id).Matches(expected)) throw new IOException("Playlist source changed");
        }

        bool ToolEnabled(string id)
        {
            // "reminders" counts as always enabled; any other id needs a named Button in the
            // window, and a missing or non-button element counts as disabled.
            if (id == "reminders") return true;
            return window.FindName(id) is Button b && b.IsEnabled;
        }

        string ToolState((string, string) tool)
        {
            // Gives strings such as "audio:True", from bool.ToString.
            return tool.Item1 + ":" + ToolEnabled(tool.Item1).ToString();
        }

        string TrackName(TrackChoice t)
        {
            if (!string.IsNullOrWhiteSpace(t.Name)) return t.Name;
            // Unnamed tracks show their id, for example "Track 3".
            return L("Track ", "ترک ") + t.Id.ToString();
        }

        void SetPictureScope(string scope)
        {
            pictureScope = scope;
        }

        /// <summary>
        /// Builds one pass of player tool rows. Elements are taken from old by Uid when present,
        /// and wanted collects them in display order. p, currentMedia and key record the player,
        /// media and key the rows were built for.
        /// </summary>
        sealed class ToolRows
        {
            public Skin owner;
            public Dictionary<string, FrameworkElement> old;
            public List<FrameworkElement> wanted;
            public object p;
            public object currentMedia;
            public string key;
            public List<TrackChoice> audio;
            public List<TrackChoice> subs;
            public bool saved;
            public int volume;

            public void AddText(string id, string value, int size, string color, bool bold = false)
            {
                TextBlock text = old.GetValueOrDefault(id) as TextBlock ?? Skin.Text(value, size, color, bold);
                text.Uid = id;
                text.Text = value;
                // Bold headings get a 10-pixel top gap except when they are the first element.
                if (bold) text.Margin = new Thickness(0, wanted.Count == 0 ? 0 : 10, 0, 4);
                wanted.Add(text);
            }

            public void AddSection(string name)
            {
                AddText("section-" + name, name.ToUpperInvariant(), 13, "#AAAAAA", true);
            }

            public void AddCommand(string id, string label, Action action, bool selected = false, bool enabled = true)
            {
                // Stored per id and replaced on each rebuild. Before running, it checks that the
                // player, the tuner's active media and the current key still match the build; if
                // not, it only redraws. An exception becomes a player message, and the tools are
                // redrawn either way.
                owner.toolCommands[id] = delegate
                {
                    if (owner.NativePlayer != p || currentMedia != Skin.Field(Skin.Field(owner.window, "_tuner"), "_activeMedia") || owner.CurrentKey() != key)
                    {
                        owner.DrawTools(false);
                        return;
                    }
                    try
                    {
                        owner.playerMessage = "";
                        action?.Invoke();
                    }
                    catch (Exception)
                    {
                        owner.playerMessage = owner.L("The current stream did not accept this change.", "استریم جاری این تغییر را نپذیرفت.");
                    }
                    owner.DrawTools(false);
                };
                Button button = old.GetValueOrDefault(id) as Button;
                if (button == null)
                {
                    button = owner.ActionButton(label, delegate
                    {
                        // The id is looked up at click time, so a reused button runs the closure
                        // from the latest rebuild.
                        if (owner.toolCommands.TryGetValue(id, out Action run)) run();
                    });
                    button.Uid = id;
                    button.Style = owner.PlayerStyle("PlayerOption");
                    AutomationProperties.SetAutomationId(button, id);
                }
                // Content and name are set only when the label changes, so rebuilding doesn't
                // rewrite every button.
                if (!object.Equals(button.Content, label))
                {
                    button.Content = label;
                    AutomationProperties.SetName(button, label);
                }
                button.Tag = selected ? "selected" : null;
                // A null action disables the button even when enabled is true.
                button.IsEnabled = action != null & enabled;
                AutomationProperties.SetItemStatus(button, selected ? owner.L("Selected", "انتخاب\u200Cشده") : "");
                wanted.Add(button);
            }

            public void PickTrack(bool isAudio, int id)
            {
                // A refused selection throws, which the AddCommand wrapper turns into the "did not
                // accept" message.
                if (!Skin.SelectTrack(p, isAudio, id)) throw new InvalidOperationException();
                TrackChoice choice = (isAudio ? audio : subs).FirstOrDefault(t => t.Id == id) ?? new TrackChoice(id, id < 0 ? "Off" : "");
                if (isAudio)
                {
                    owner.audioSet = true;
                    owner.SaveSound(p, false, choice, null, null);
                    return;
                }
                owner.subtitleSet = true;
                owner.SaveSound(p, false, null, choice, null);
            }

            public void ChooseAudio(TrackChoice t)
            {
                PickTrack(true, t.Id);
            }

            public void ChooseSubtitle(TrackChoice t)
            {
                PickTrack(false, t.Id);
            }

            public void SubtitlesOff()
            {
                PickTrack(false, -1);
            }

            public void SetDelay(int ms)
            {
                // A null or false result from SetAudioDelay counts as failure.
                if (!((bool?)Skin.Call(p, "SetAudioDelay", new object[] { PlayerPrefs.DelayUs(ms) })).GetValueOrDefault()) throw new InvalidOperationException();
                owner.delaySet = true;
                // Only the stored value is clamped: a request of 5030 ms is saved as 5000.
                owner.SaveSound(p, false, null, null, Math.Clamp(ms, -5000, 5000));
            }

            public void DelayEarlier()
            {
                // Steps are 50 ms from the player's current delay, not from a value kept here.
                SetDelay(Skin.Delay(p) - 50);
            }

            public void DelayReset()
            {
                SetDelay(0);
            }

            public void DelayLater()
            {
                SetDelay(Skin.Delay(p) + 50);
            }

            public void ToggleSoundMemory()
            {
                // saved is the remembered state from build time; clicking again forgets the key,
                // otherwise SaveSound stores the current settings.
                if (saved)
                {
                    owner.options.SoundMemory.Remove(key);
                    owner.Persist();
                    return;
                }
                owner.SaveSound(p, true, null, null, null);
            }

            public void LoadCaption()
            {
                owner.LoadCaption(p);
            }

            public void ChooseSize(string mode)
            {
                owner.ChooseSize(mode, p);
            }

            public void PickSize()
            {
                owner.ChooseSize(null, p);
            }

            public void VolumeDown()
            {
                // Steps from the volume captured when the rows were built, 5 units each way.
                Skin.Call(owner.window, "SetVolume", new object[] { volume - 5 });
            }

            public void VolumeUp()
            {
                Skin.Call(owner.window, "SetVolume", new object[] { volume + 5 });
            }
        }
    }
}
