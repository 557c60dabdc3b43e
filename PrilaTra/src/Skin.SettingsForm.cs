using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// A labelled text box; the label doubles as the box's automation name.
    /// </summary>
    TextBox Input(Panel panel, string label, string value)
    {
        panel.Children.Add(Text(label, 14, "#D9A7B7"));
        var box = new TextBox { Text = value, Style = (Style)home.FindResource("GalretoText"), MinHeight = 34, FontSize = 15 };
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// An option button of a settings rail (ParentMenu's Option): it runs act when pressed and
    /// hands itself to focus whenever it takes keyboard focus.
    /// </summary>
    Button Settings(string label, Action act, Action<Button> focus)
    {
        var button = FeatureButton(label, "SettingsOption", act);
        button.GotKeyboardFocus += (_, _) => focus(button);
        return button;
    }

    void DragHeader(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) window.DragMove();
    }

    static IEnumerable<Control> FocusableControls(DependencyObject root) =>
        Logical(root).OfType<Control>().Where(v => (v is ButtonBase or TextBoxBase or PasswordBox or ComboBox or Slider or ListBox) && v.Focusable && v.IsVisible && v.IsEnabled);

    bool FocusReferenceSide(DependencyObject side) => FocusableControls(side).FirstOrDefault()?.Focus() == true;

    /// <summary>
    /// The section column of the settings on show takes 24% of its region, held between 108 and
    /// 260: a region 1000 wide gives 240.
    /// </summary>
    void SplitRegions()
    {
        if (Logical(home.Deck).OfType<FrameworkElement>().FirstOrDefault(v => v.Tag is SettingsFrameParts)?.Tag is not SettingsFrameParts parts) return;
        Grid region = parts.Region;
        if (region.ColumnDefinitions.Count > 0 && region.ActualWidth > 0)
            region.ColumnDefinitions[0].Width = new GridLength(Math.Clamp(region.ActualWidth * .24, 108, 260));
    }

    // Draws the current place again.
    void Replay() => ShowHome();

    /// <summary>
    /// Opens a tab the way a section button does: back to the nearest parent page on the trail,
    /// which the tab replaces; without one the tab is entered.
    /// </summary>
    void Show(string page, string tab, string parent)
    {
        while (trail.Now.Page != parent && trail.Back()) { }
        if (trail.Now.Page == parent) Replace(new Place(page, "", tab));
        else Enter(new Place(page, "", tab));
    }
}
