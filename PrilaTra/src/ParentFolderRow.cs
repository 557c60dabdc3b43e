using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PrilaTra;

/// <summary>
/// One line of the parental folder list. Adult names are always blocked by the parental policy,
/// so their rows show as locked and cannot be changed here.
/// </summary>
internal sealed class ParentFolderRow : INotifyPropertyChanged
{
    readonly Func<string, string, string> text;
    public string Name { get; }
    public bool Editable { get; }
    public bool Locked { get; private set; }
    public string Status => !Editable ? text("Locked automatically", "قفل خودکار")
        : Locked ? text("Locked", "قفل") : text("Unlocked", "باز");
    public event PropertyChangedEventHandler? PropertyChanged;

    internal ParentFolderRow(string name, bool locked, Func<string, string, string> text)
    {
        this.text = text;
        Name = name;
        Editable = !ParentalPolicy.Adult(name);
        Locked = locked || !Editable;
    }

    internal void Set(bool locked)
    {
        if (!Editable || Locked == locked) return;
        Locked = locked;
        PropertyChanged?.Invoke(this, new(nameof(Locked)));
        // Status depends on Locked, so it is announced along with it.
        PropertyChanged?.Invoke(this, new(nameof(Status)));
    }
}

sealed partial class Skin
{
    /// <summary>
    /// The lock toggles of one FolderLocks view: each row and the lock-all button save the options
    /// at once and drop any grant for the folders they change.
    /// </summary>
    private sealed class FolderLockRows
    {
        public FolderLocks Owner;
        public ILookup<string, ProviderFolder> byName;
        public ParentFolderRow[] editable;
        public Button bulk;

        // An empty list never counts as all locked, so the button then offers to lock.
        bool AllLocked => editable.Length > 0 && editable.All(r => r.Locked);

        void SetOne(string name, bool on)
        {
            var skin = Owner.skin;
            if (ParentalPolicy.Adult(name)) return;
            string folder = ParentalPolicy.Folder(Owner.p.Id, Owner.section, name);
            if (on) skin.options.LockedFolders.Add(folder); else skin.options.LockedFolders.Remove(folder);
            // A grant must not outlive a change to the lock it opened.
            skin.folderGrants.Remove(folder);
            // The provider ids under the name follow the lock, so a renamed folder keeps it.
            foreach (ProviderFolder r in byName[name])
            {
                string remote = ParentalPolicy.Remote(Owner.p.Id, Owner.section, r.Id);
                if (on) skin.options.ParentFolderIds[remote] = name; else skin.options.ParentFolderIds.Remove(remote);
            }
        }

        void Save()
        {
            Owner.skin.options.Save();
            // Cleared after saving so the next check rebuilds the snapshot from the new locks.
            Owner.skin.snapshot = "";
            UpdateBulk();
        }

        internal void UpdateBulk()
        {
            bulk.Content = AllLocked ? Owner.skin.L("Unlock all folders", "باز کردن همهٔ پوشه\u200Cها") : Owner.skin.L("Lock all folders", "قفل همهٔ پوشه\u200Cها");
            AutomationProperties.SetName(bulk, (string)bulk.Content);
        }

        internal void ToggleAll(object sender, RoutedEventArgs e)
        {
            bool want = !AllLocked;
            foreach (ParentFolderRow r in editable) { SetOne(r.Name, want); r.Set(want); }
            Save();
        }

        internal void RowClick(object sender, RoutedEventArgs e)
        {
            // Clicks arriving after the view was left are ignored.
            if (Owner.ct.IsCancellationRequested) return;
            if ((e.OriginalSource as CheckBox)?.DataContext is not ParentFolderRow r || !r.Editable) return;
            bool want = !r.Locked;
            SetOne(r.Name, want);
            r.Set(want);
            Save();
        }
    }
}
