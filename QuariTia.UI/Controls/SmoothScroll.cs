/*
 * Turns mouse-wheel input on an opted-in ScrollViewer into an eased scroll driven by the per-frame
 * rendering event. The attached property hooks the wheel handler. A wheel notch or a call to one
 * of the public scroll methods only moves a target pair stored for that viewer. A single frame
 * loop per viewer chases that target until it arrives. While a loop runs, the public methods read
 * the pending target, so vertical and horizontal requests don't overwrite each other.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuariTia.UI.Controls;

/// <summary>
/// WheelScrollLines 기반의 부드러운 스크롤. ScrollViewer에
/// Controls:SmoothScroll.IsEnabled="True"를 거는 것만으로 휠 스크롤이 계단식에서
/// 연속 감쇠(ease)로 바뀐다.
/// </summary>
public static class SmoothScroll
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SmoothScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // Removing first means setting True twice never subscribes twice; removing an absent
        // handler does nothing.
        sv.PreviewMouseWheel -= OnWheel;
        if ((bool)e.NewValue) sv.PreviewMouseWheel += OnWheel;
    }

    /// <summary>
    /// Per-viewer animation target; Running is true exactly while a frame handler is attached for
    /// that viewer.
    /// </summary>
    private sealed class State
    {
        public double TargetX;
        public double TargetY;
        public bool Running;
    }

    /// <summary>
    /// Weakly keyed, so keeping state here does not hold a discarded ScrollViewer alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> States = new();

    /// <summary>
    /// Fraction of the remaining distance covered each frame: from 100 px away it moves 22, then
    /// about 17 of the remaining 78, so the steps shrink geometrically.
    /// </summary>
    private const double Ease = 0.22;

    static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = (ScrollViewer)sender;
        // Leaving Handled false when there is nothing to scroll lets the wheel event reach outer
        // scrollers.
        if (sv.ScrollableHeight <= 0) return;
        e.Handled = true;
        // One 120-unit notch moves WheelScrollLines × 100/3 pixels, so with 3 lines that is 100
        // px. A positive Delta (wheel pushed away) is subtracted, which scrolls up.
        double step = SystemParameters.WheelScrollLines * 100.0 / 3.0 * e.Delta / 120.0;
        var st = States.GetValue(sv, _ => new State());
        // Building on the pending target lets quick notches add up: two notches during one
        // animation aim 200 px away rather than 100 px from the current offset.
        double baseY = st.Running ? st.TargetY : sv.VerticalOffset;
        ScrollTo(sv, TargetHorizontal(sv), baseY - step);
    }

    /// <summary>
    /// Keeps any running horizontal target so that only the vertical goal changes.
    /// </summary>
    public static void ScrollToVertical(ScrollViewer sv, double y)
        => ScrollTo(sv, TargetHorizontal(sv), y);

    /// <summary>
    /// 가로 애니메이션 시작 — Running 상태면 TargetY 보존 (수평 애니메이션이
    /// ScrollViewer.VerticalOffset을 덮어쓰지 못하게 하는 계약).
    /// </summary>
    public static void ScrollToHorizontal(ScrollViewer sv, double x)
    {
        var st = States.GetValue(sv, _ => new State());
        ScrollTo(sv, x, st.Running ? st.TargetY : sv.VerticalOffset);
    }

    /// <summary>
    /// 현재 목표 Horizontal 오프셋 — Running 애니메이션이면 최종 목표,
    /// 아니면 현재 위치.
    /// </summary>
    public static double TargetHorizontal(ScrollViewer sv)
        => States.TryGetValue(sv, out var st) && st.Running ? st.TargetX : sv.HorizontalOffset;

    static void ScrollTo(ScrollViewer sv, double x, double y)
    {
        var st = States.GetValue(sv, _ => new State());
        st.TargetX = Math.Clamp(x, 0, sv.ScrollableWidth);
        st.TargetY = Math.Clamp(y, 0, sv.ScrollableHeight);
        // An active loop reads the new targets on its next frame, so only the first request
        // attaches a handler.
        if (st.Running) return;
        st.Running = true;
        CompositionTarget.Rendering += OnFrame;

        // A local function capturing sv and st, so the same delegate instance can detach itself
        // when done.
        void OnFrame(object? s, EventArgs a)
        {
            // Re-clamped every frame because the scrollable extent can shrink while the animation
            // runs.
            st.TargetX = Math.Clamp(st.TargetX, 0, sv.ScrollableWidth);
            st.TargetY = Math.Clamp(st.TargetY, 0, sv.ScrollableHeight);
            double dx = st.TargetX - sv.HorizontalOffset;
            double dy = st.TargetY - sv.VerticalOffset;
            // Once both axes are within half a pixel, or the viewer has left the tree, it snaps to
            // the exact target and detaches. Clearing Running lets the next request start a new
            // loop.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5 || !sv.IsLoaded)
            {
                sv.ScrollToHorizontalOffset(st.TargetX);
                sv.ScrollToVerticalOffset(st.TargetY);
                CompositionTarget.Rendering -= OnFrame;
                st.Running = false;
                return;
            }
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset + dx * Ease);
            sv.ScrollToVerticalOffset(sv.VerticalOffset + dy * Ease);
        }
    }
}
