using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PrilaTra;

internal sealed partial class Skin
{
    private void Message(string text) => MessageBox.Show(window, text, "PrilaTra");

    /// <summary>
    /// The vertical row list of a page: a stack in a scroller that fills host.
    /// </summary>
    private StackPanel ListIn(Panel host)
    {
        var list = new StackPanel();
        host.Children.Add(Scroll(list));
        return list;
    }

    private static void Group(Panel p, string title)
    {
        var caption = Text(title, 19, "#FFFFFF", true);
        caption.Margin = new Thickness(0, 14, 0, 6);
        p.Children.Add(caption);
    }

    /// <summary>
    /// A labelled password field; the automation name is the label so checks can find the field.
    /// </summary>
    private PasswordBox Secret(Panel p, string label, string value = "")
    {
        p.Children.Add(Text(label, 14, "#BBB2C1"));
        var box = new PasswordBox { Style = (Style)home.FindResource("GalretoPassword"), Password = value, Height = 38, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(box, label);
        p.Children.Add(box);
        return box;
    }

    private static Border Pad(UIElement child) => new() { Padding = new Thickness(0, 12, 0, 12), Child = child };

    /// <summary>
    /// A button face with rounded corners that keeps the button's own background and border.
    /// </summary>
    private static ControlTemplate RoundedButtonTemplate()
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        face.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        face.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = face };
    }

    /// <summary>
    /// Puts a new scrolling page on the deck and returns the panel its rows go into.
    /// </summary>
    private StackPanel ScrollPage()
    {
        var page = new StackPanel { Margin = new Thickness(24) };
        home.Surface(Scroll(page));
        return page;
    }

    /// <summary>
    /// Steps the trail back one page; the caller redraws with ShowHome.
    /// </summary>
    private void Back() => trail.Back();

    private void ToolDispatch(Action apply) => window.Dispatcher.BeginInvoke(apply);

    /// <summary>
    /// Runs an action's task without holding up its caller. A cancellation ends it quietly; any
    /// other failure is logged by type and reported as a choice failure is.
    /// </summary>
    private async void GuardTask(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Hook.Log("UI_ACTION_FAILED " + e.GetBaseException().GetType().Name);
            Message("This action could not be completed. Details are in galreto-desktop.log.");
        }
    }
}
