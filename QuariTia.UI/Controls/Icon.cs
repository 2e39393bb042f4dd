/*
 * Draws nothing itself: a lookless control that carries a Geometry in Data for its default style,
 * looked up by the Icon type key, to render. Unless overridden, every instance is 16 by 16, never
 * takes keyboard focus and is excluded from hit testing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuariTia.UI.Controls;

public sealed class Icon : Control
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(Geometry), typeof(Icon), new PropertyMetadata(null));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    static Icon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(typeof(Icon)));
        WidthProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(16.0));
        FocusableProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
        // With hit testing off, clicks land on whatever lies beneath the icon, such as the button
        // that hosts it.
        IsHitTestVisibleProperty.OverrideMetadata(typeof(Icon), new UIPropertyMetadata(false));
    }
}
