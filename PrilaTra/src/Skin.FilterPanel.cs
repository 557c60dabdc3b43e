using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The folder filter panel: the folder's rows and facets, the draft rule being edited, the
    /// chooser that lists the values of the open selector ("genre", "rating" or "sort"; "" when
    /// closed), and the summary of the previewed title.
    /// </summary>
    private sealed partial class FilterPanel
    {
        public Skin owner;
        public Place origin;
        public string folder;
        public string label;
        public CancellationToken life;
        public Func<CancellationToken, Task<FilterFolderRows>> read;
        public Action<CatalogRule> commit;
        public TextBlock coverage;
        public TextBlock state;
        public ResultsGrid results;
        public FrameworkElement summary;
        public TextBlock detailTitle;
        public TextBlock meta;
        public TextBlock plot;
        public Image picture;
        public Panel chooser;
        public Button genre;
        public Button rating;
        public Button sortButton;
        public Button[] options;
        public CatalogRule draft;
        public HashSet<string> selected;
        public IReadOnlyList<Tile> rows;
        public CatalogFacets facets;
        public string selector = "";
        public int revision;
        public int preparation;
        public bool applied;
        public CancellationTokenSource observation;
        /// <summary>Tells the page the chooser closed, so the sheet around it closes too.</summary>
        public Action closed;

        /// <summary>Shows the draft on the selector buttons, so a change is visible before Apply.</summary>
        internal void UpdateOptions()
        {
            genre.Content = selected.Count == 0 ? "GENRE" : "GENRE\n" + string.Join(", ", selected.Order(StringComparer.OrdinalIgnoreCase));
            rating.Content = draft.Threshold > 0 ? "RATING\n≥ " + draft.Threshold : "RATING";
            sortButton.Content = draft.Sort == "Oldest" ? "OLDEST" : "NEWEST";
        }

        /// <summary>
        /// Rebuilds the chooser for the open selector. Each button is named by its plain value, not
        /// its caption with the tick, so Choose finds it again after the rebuild.
        /// </summary>
        internal void FillChooser()
        {
            chooser.Children.Clear();
            void Add(string value, string caption, bool chosen, bool stay, Action change)
            {
                Button button = owner.CatalogButton((chosen ? "✓ " : "") + caption, () => Choose(change, stay, value));
                AutomationProperties.SetName(button, value);
                chooser.Children.Add(button);
            }
            switch (selector)
            {
                case "genre":
                    // Several genres can be picked in one pass, so the chooser stays open; "All genres"
                    // clears the picked ones.
                    string all = owner.L("All genres", "همه ژانرها");
                    Add(all, all, selected.Count == 0, true, () => { selected.Clear(); applied = false; });
                    foreach (string name in facets?.Genres ?? [])
                        Add(name, name, selected.Contains(name), true, () => { if (!selected.Remove(name)) selected.Add(name); applied = false; });
                    break;
                case "rating":
                    // Threshold 0 is no rating limit.
                    foreach (int threshold in new[] { 0, 5, 6, 7, 8, 9 })
                    {
                        string value = threshold == 0 ? owner.L("All ratings", "همه امتیازها") : "≥ " + threshold.ToString(CultureInfo.InvariantCulture);
                        Add(value, value, draft.Threshold == threshold, false, () => { draft = draft with { Threshold = threshold }; applied = false; });
                    }
                    break;
                case "sort":
                    foreach (string sort in new[] { "Newest", "Oldest" })
                        Add(sort, sort, draft.Sort == sort, false, () => { draft = draft with { Sort = sort }; applied = false; });
                    break;
            }
        }

        /// <summary>
        /// Closes the chooser; focus that was inside it goes back to the selector button that opened
        /// it, since the chooser's buttons are removed.
        /// </summary>
        internal void CloseChooser()
        {
            Button opener = selector switch { "genre" => genre, "rating" => rating, "sort" => sortButton, _ => null };
            bool refocus = chooser.IsKeyboardFocusWithin;
            selector = "";
            chooser.Children.Clear();
            // The page closes its sheet first, so the opener is enabled again when it takes focus.
            closed?.Invoke();
            if (refocus) opener?.Focus();
        }

        /// <summary>
        /// Fills the summary with the title's name, year, genres, rating and plot. The poster already
        /// drawn on the focused result is reused; without a focused result there is no picture.
        /// </summary>
        internal void Preview(Tile tile, Button? focused)
        {
            CatalogQuery.Attributes facts = CatalogQuery.Metadata(tile);
            summary.Visibility = Visibility.Visible;
            detailTitle.Text = tile.SeriesKey != "" ? tile.Show : tile.Name;
            meta.Text = string.Join("   ·   ", new[] {
                facts.Year > 0 ? facts.Year.ToString(CultureInfo.InvariantCulture) : "",
                string.Join(", ", facts.Genres),
                facts.Rating is double score ? "★ " + score.ToString("0.0", CultureInfo.InvariantCulture) : ""
            }.Where(part => part != ""));
            plot.Text = Txt(tile.Item, "Description");
            picture.Source = (focused?.Content as Panel)?.Children.OfType<Image>().FirstOrDefault()?.Source;
        }
    }
}
