/*
 * Shows a one-line caption that scrolls left in a loop when it is wider than the control and the
 * nearest enclosing ListBoxItem or Button is hovered, holds keyboard focus, is selected, or has
 * been marked through Select. The owner is found when the control loads, and it is used only while
 * loaded: its mouse, focus and selection events are hooked on Loaded and unhooked on Unloaded.
 * Every trigger runs through Draw, which starts, keeps or stops the animation. The lastDistance
 * field records which overflow width the running animation scrolls, so repeated events do not
 * restart it.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace PrilaTra;

public sealed class LiveMarquee:Grid
{
    /// <summary>
    /// Each change is sent through SetCaption, and a null value becomes an empty string.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty=DependencyProperty.Register(nameof(Caption),typeof(string),typeof(LiveMarquee),new PropertyMetadata("",(d,e)=>((LiveMarquee)d).SetCaption(e.NewValue as string??"")));
    private readonly Canvas canvas;
    private readonly TextBlock label;
    private readonly TranslateTransform move;
    private Control? owner;
    private bool picked;
    /// <summary>
    /// A value of -1 means no animation is running; otherwise it holds the overflow width in use.
    /// </summary>
    private double lastDistance=-1;
    public string Caption{get=>(string)GetValue(CaptionProperty);set=>SetValue(CaptionProperty,value);}
    /// <summary>
    /// The control ignores hit testing so the owner keeps the mouse events; size changes on either
    /// this control or the label call Draw again.
    /// </summary>
    public LiveMarquee()
    {canvas=new Canvas{ClipToBounds=true};label=new TextBlock{FontSize=14,TextWrapping=TextWrapping.NoWrap,Foreground=new SolidColorBrush(Color.FromRgb(0xF9,0xF4,0xF7))};move=new TranslateTransform();ClipToBounds=true;FlowDirection=FlowDirection.LeftToRight;IsHitTestVisible=false;Children.Add(canvas);canvas.Children.Add(label);label.RenderTransform=move;SizeChanged+=(_,_)=>Draw();label.SizeChanged+=(_,_)=>Draw();Loaded+=(_,_)=>{owner=FindOwner();if(owner is not null){owner.MouseEnter+=Mouse;owner.MouseLeave+=Mouse;owner.IsKeyboardFocusWithinChanged+=Focus;if(owner is ListBoxItem item){item.Selected+=Selection;item.Unselected+=Selection;}}Draw();};Unloaded+=(_,_)=>{if(owner is not null){owner.MouseEnter-=Mouse;owner.MouseLeave-=Mouse;owner.IsKeyboardFocusWithinChanged-=Focus;if(owner is ListBoxItem item){item.Selected-=Selection;item.Unselected-=Selection;}}owner=null;Stop();};}
    /// <summary>
    /// Returns null when there is no such ancestor, and Draw then never animates.
    /// </summary>
    private Control? FindOwner(){for(DependencyObject? parent=System.Windows.Media.VisualTreeHelper.GetParent(this);parent is not null;parent=System.Windows.Media.VisualTreeHelper.GetParent(parent))if(parent is ListBoxItem or Button)return (Control)parent;return null;}
    private void Mouse(object s,MouseEventArgs e){Draw();}private void Focus(object s,DependencyPropertyChangedEventArgs e){Draw();}private void Selection(object s,RoutedEventArgs e){Draw();}
    /// <summary>
    /// Stop resets lastDistance, so new text scrolls again from zero even when its width is
    /// unchanged.
    /// </summary>
    private void SetCaption(string s){label.Text=s;AutomationProperties.SetName(this,s);Stop();Draw();}
    internal void Select(bool selected){if(picked!=selected){picked=selected;Draw();}}
    /// <summary>
    /// Passing null to BeginAnimation removes the animation, and X is then set back to the start.
    /// </summary>
    private void Stop(){lastDistance=-1;move.BeginAnimation(TranslateTransform.XProperty,null);move.X=0;}
    private void Draw()
    {
        // The overflow is rounded up; for example, a 250.3-wide label in a 200-wide control gives
        // 51.
        Canvas.SetTop(label,Math.Max(0,(ActualHeight-label.ActualHeight)/2));var distance=Math.Ceiling(label.ActualWidth-ActualWidth);
        // Stop is called only if an animation is running.
        if(owner is null||ActualWidth<1||distance<1||!(picked||owner.IsMouseOver||owner.IsKeyboardFocusWithin||owner is ListBoxItem{IsSelected:true})){if(lastDistance>=0)Stop();return;}
        // Skips the restart when the overflow has not changed, so a focus event after a hover
        // keeps the scroll going.
        if(Math.Abs(distance-lastDistance)<.5)return;
        lastDistance=distance;
        // For a distance of 70: the text holds at 0 until 1s, slides to -70 by 3s, holds until
        // 4.25s, and then repeats.
        var seconds=TimeSpan.FromSeconds(1+distance/35);
        var cycle=seconds+TimeSpan.FromSeconds(1.25);
        var animation=new DoubleAnimationUsingKeyFrames{Duration=cycle,RepeatBehavior=RepeatBehavior.Forever};
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1))));
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(-distance,KeyTime.FromTimeSpan(seconds)));
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-distance,KeyTime.FromTimeSpan(cycle)));
        move.BeginAnimation(TranslateTransform.XProperty,animation);
    }
}
