/*
 * Tracks a WPF element's placement in device pixels and repaints it when that placement changes.
 * Start hooks layout updates and presentation-source changes, and each one runs Refresh. Refresh
 * recomputes the element-to-device matrix, resubscribes to the changeable ancestor transforms it
 * found, and invalidates the element only when the matrix differs. Layout turns the same matrix
 * into per-axis scales and an offset for SelectorRailGeometry. Stop removes every subscription and
 * clears the cached state.
 */
using System.Windows;
using System.Windows.Media;

namespace PrilaTra;

internal sealed class RailPlacement
{
    private readonly FrameworkElement element;
    private readonly List<Transform> observed = new();
    private readonly List<Transform> ancestors = new();
    private Matrix? last;
    private bool attached;

    public RailPlacement(FrameworkElement element)
    {
        this.element = element;
    }

    /// <summary>
    /// Walks from the element up to the source's root visual, appending each visual's transform and
    /// then its offset, so local points map to root coordinates. It then maps to device pixels
    /// through the composition target, or through the element's DPI when there is none.
    /// </summary>
    private Matrix LocalToDevice(bool collectTransforms)
    {
        PresentationSource source = PresentationSource.FromVisual(element)!;
        Matrix value = Matrix.Identity;
        if (collectTransforms) ancestors.Clear();
        DependencyObject? current = element;
        while (current is Visual visual)
        {
            Transform? transform = VisualTreeHelper.GetTransform(visual);
            if (transform is not null)
            {
                value.Append(transform.Value);
                // Frozen transforms cannot change, so only unfrozen ones are kept for Changed
                // subscriptions.
                if (collectTransforms && !transform.IsFrozen && !ancestors.Contains(transform)) ancestors.Add(transform);
            }
            Vector offset = VisualTreeHelper.GetOffset(visual);
            value.Translate(offset.X, offset.Y);
            // Stops at the root so nothing above the presentation source is included. Without a
            // source, the walk runs to the top of the tree.
            if (ReferenceEquals(visual, source?.RootVisual)) break;
            current = VisualTreeHelper.GetParent(visual);
        }
        if (source?.CompositionTarget is not null)
            value.Append(source.CompositionTarget.TransformToDevice);
        else
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(element);
            value.Scale(dpi.DpiScaleX, dpi.DpiScaleY);
        }
        return value;
    }

    internal SelectorRailLayout? Layout()
    {
        Matrix transformed = LocalToDevice(false);
        double scaleX = transformed.M11;
        double scaleY = transformed.M22;
        // Rotation or skew makes M11 and M22 poor scale measures. For a 90° rotation, M11=0 and
        // M12=1, which gives scaleX=1, and a determinant of 1 gives scaleY=1.
        if (Math.Abs(transformed.M12) > 1e-7 || Math.Abs(transformed.M21) > 1e-7)
        {
            scaleX = Math.Sqrt(transformed.M11 * transformed.M11 + transformed.M12 * transformed.M12);
            scaleY = Math.Abs(transformed.Determinant) / Math.Max(scaleX, 1e-9);
        }
        return SelectorRailGeometry.Create(
            element.RenderSize.Width,
            element.RenderSize.Height,
            scaleX,
            scaleY,
            transformed.OffsetX,
            transformed.OffsetY);
    }

    internal void Start()
    {
        // Guards against subscribing the handlers twice.
        if (attached) return;
        attached = true;
        element.LayoutUpdated += PlacementChanged;
        PresentationSource.AddSourceChangedHandler(element, SourceChanged);
        Refresh();
    }

    internal void Stop()
    {
        if (!attached) return;
        attached = false;
        element.LayoutUpdated -= PlacementChanged;
        PresentationSource.RemoveSourceChangedHandler(element, SourceChanged);
        foreach (Transform transform in observed)
            if (!transform.IsFrozen) transform.Changed -= PlacementChanged;
        observed.Clear();
        ancestors.Clear();
        last = null;
    }

    private void SourceChanged(object sender, SourceChangedEventArgs e) => Refresh();
    private void PlacementChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        if (!attached) return;
        Matrix value = LocalToDevice(true);
        // Iterates backwards so RemoveAt does not skip entries. Transforms no longer among the
        // ancestors are unsubscribed.
        for (int index = observed.Count - 1; index >= 0; index--)
        {
            Transform transform = observed[index];
            if (!ancestors.Contains(transform))
            {
                if (!transform.IsFrozen) transform.Changed -= PlacementChanged;
                observed.RemoveAt(index);
            }
        }
        foreach (Transform transform in ancestors)
            if (!observed.Contains(transform))
            {
                transform.Changed += PlacementChanged;
                observed.Add(transform);
            }
        // After Start or Stop, last is null, so the first Refresh always invalidates.
        if (last == value) return;
        last = value;
        element.InvalidateVisual();
    }
}

internal sealed record RelayNode(string Id, string Name, string Location, Uri Base);
internal sealed record RelayAccount(string Key, string Name, string Url, string User = "", string Pass = "", bool Xtream = false);
