/*
 * Draws a styled adorner frame around the interactive control that contains a given element, and
 * moves or removes it as the source changes. Show climbs the tree from the source to the nearest
 * action control that is not a template part of another action control, then adds a Frame adorner
 * over it in its adorner layer. One owner, layer and frame are held at a time. Clear detaches the
 * handlers and removes the adorner, and also runs when the owner unloads, hides or is disabled.
 * Frame hosts a single Control styled with the supplied style and sized to the adorned element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PrilaTra;

internal sealed class StockSelector
{
    private readonly Style railsStyle;
    /// <summary>
    /// Held weakly so repeat calls for the same element can be skipped without keeping that element
    /// alive.
    /// </summary>
    private WeakReference<DependencyObject>? lastSource;
    private Control? owner;
    private AdornerLayer? layer;
    private Frame? frame;
    /// <summary>
    /// Mode of the last Show call; a mode change reprocesses even an unchanged source.
    /// </summary>
    private bool keyboard;

    public StockSelector(Style railsStyle)
    {
        this.railsStyle = railsStyle;
    }

    /// <summary>
    /// Visuals use the visual tree, content elements their logical or content parent, and anything
    /// else the logical tree, so the walk can climb out of text content.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) => d is Visual or Visual3D
        ? VisualTreeHelper.GetParent(d)
        : d is FrameworkContentElement content
            ? content.Parent ?? ContentOperations.GetParent(content)
            : LogicalTreeHelper.GetParent(d);

    private static bool Action(Control c) =>
        c is ButtonBase or MenuItem or TextBoxBase or PasswordBox or ComboBox
            or Slider or ScrollBar or Thumb or TabItem
        || c is ListBoxItem { Focusable: true };

    internal void Show(DependencyObject? source, bool key)
    {
        // Same source in the same mode means the frame is already correct.
        if (key == keyboard && lastSource is not null && lastSource.TryGetTarget(out var last) && source == last)
            return;
        keyboard = key;

        Control? candidate = null;
        for (var current = source; current is not null; current = Parent(current))
        {
            if (current is not Control c || !Action(c)) continue;
            // A Thumb inside a Slider's template has the Slider as TemplatedParent, so the walk
            // goes on to the Slider instead of framing the Thumb.
            if (c.TemplatedParent is not Control { } parent || !Action(parent))
            {
                candidate = c;
                break;
            }
        }
        // The template must be applied before FindName can see a Selector part; a control whose
        // own template has one, or that is disabled or hidden, gets no frame.
        candidate?.ApplyTemplate();
        if (candidate is not null &&
            (!candidate.IsEnabled || !candidate.IsVisible ||
            candidate.Template?.FindName("Selector", candidate) is Control))
            candidate = null;

        // The frame is rebuilt only when the owner changes; without an adorner layer the old frame
        // is still cleared and nothing is shown.
        if (!ReferenceEquals(owner, candidate))
        {
            Clear();
            if (candidate is not null && AdornerLayer.GetAdornerLayer(candidate) is { } adornerLayer)
            {
                owner = candidate;
                layer = adornerLayer;
                frame = new Frame(candidate, railsStyle);
                layer.Add(frame);
                candidate.Unloaded += Gone;
                candidate.IsVisibleChanged += Changed;
                candidate.IsEnabledChanged += Changed;
            }
        }

        // Recorded even when the owner is unchanged, so the next identical call returns early.
        lastSource = source is null ? null : new WeakReference<DependencyObject>(source);
    }

    private void Gone(object? s, RoutedEventArgs e) => Clear();
    private void Changed(object? s, DependencyPropertyChangedEventArgs e)
    {
        // Either a hide or a disable removes the frame; re-enabling does not restore it until Show
        // runs again.
        if (owner is { IsVisible: false } or { IsEnabled: false }) Clear();
    }

    internal void Clear()
    {
        if (owner is not null)
        {
            owner.Unloaded -= Gone;
            owner.IsVisibleChanged -= Changed;
            owner.IsEnabledChanged -= Changed;
        }
        // Handlers are detached first so a removed owner no longer calls back into this selector.
        if (frame is not null) layer?.Remove(frame);
        owner = null; layer = null; frame = null; lastSource = null;
    }

    /// <summary>
    /// Adorner that ignores hit testing and focus, so clicks and keyboard focus still reach the
    /// control beneath.
    /// </summary>
    private sealed class Frame : Adorner
    {
        private readonly Control rails;
        internal Frame(Control target, Style style) : base(target)
        {
            IsHitTestVisible = false;
            Focusable = false;
            rails = new Control { Style = style };
            // The rails control follows the target's Home.KeyboardModeProperty value, letting its
            // style react to that mode.
            rails.SetBinding(Home.KeyboardModeProperty,
                new Binding { Source = target, Path = new PropertyPath("(0)", Home.KeyboardModeProperty) });
            AddVisualChild(rails);
        }
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) =>
            index == 0 ? rails : throw new ArgumentOutOfRangeException(nameof(index));
        protected override Size MeasureOverride(Size constraint)
        {
            // The constraint is ignored; the frame always matches the adorned element's rendered
            // size.
            var final = AdornedElement.RenderSize;
            rails.Measure(final);
            return final;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            rails.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
