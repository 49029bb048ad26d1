/*
 * An attached property sizes an element so its bottom lines up with the bottom of the nearest
 * vertically scrolling ancestor, or of the window when there is none, minus the reserve. Setting a
 * non-NaN value hooks Loaded and visibility changes. Once loaded, size changes of the scroller and
 * the window are hooked as well. Every trigger goes through one coalescing scheduler that queues
 * Update on the dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>
/// Подбирает высоту панели так, чтобы её низ совпал с прокручиваемым окном.
/// </summary>
public static class FillToBottom
{
    /// <summary>
    /// NaN, the default, leaves the element untouched, because OnReserveChanged returns before
    /// hooking anything.
    /// </summary>
    public static readonly DependencyProperty ReserveProperty =
        DependencyProperty.RegisterAttached("Reserve", typeof(double), typeof(FillToBottom),
            new PropertyMetadata(double.NaN, OnReserveChanged));

    public static double GetReserve(DependencyObject element) => (double)element.GetValue(ReserveProperty);
    public static void SetReserve(DependencyObject element, double value) => element.SetValue(ReserveProperty, value);

    private static void OnReserveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || double.IsNaN((double)e.NewValue)) return;
        // Collapses several triggers that arrive before the queued callback runs into one Update.
        // A window resize that also resizes the scroller therefore recalculates once.
        var scheduled = false;

        // Пересчёт отложен до приоритета Loaded, чтобы размеры предков успели обновиться.
        void ScheduleUpdate()
        {
            if (scheduled) return;
            scheduled = true;
            element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                scheduled = false;
                Update(element);
            });
        }

        element.Loaded += OnLoaded;
        element.IsVisibleChanged += OnVisibilityChanged;

        void OnLoaded(object sender, RoutedEventArgs _)
        {
            ScheduleUpdate();
            if (FindScroller(element) is FrameworkElement scroller)
                scroller.SizeChanged += (_, _) => ScheduleUpdate();
            if (Window.GetWindow(element) is { } window)
                window.SizeChanged += (_, _) => ScheduleUpdate();
        }

        void OnVisibilityChanged(object s, DependencyPropertyChangedEventArgs _e)
        {
            if (element.IsVisible) ScheduleUpdate();
        }
    }

    // Шаблонный скроллер самого DataGrid исключён отдельно.
    private static ScrollViewer? FindScroller(DependencyObject element)
    {
        // Walks up the visual parents. It skips viewers whose vertical scrolling is disabled and
        // viewers with no viewport height yet, which have not been laid out.
        for (var p = VisualTreeHelper.GetParent(element); p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is ScrollViewer { VerticalScrollBarVisibility: not ScrollBarVisibility.Disabled, ViewportHeight: > 0, TemplatedParent: not DataGrid } viewer)
                return viewer;
        return null;
    }

    private static void Update(FrameworkElement element)
    {
        // The queued callback can run after the element was hidden or unloaded.
        if (!element.IsVisible || !element.IsLoaded) return;
        var reserve = GetReserve(element);
        var ancestor = FindScroller(element) as Visual ?? Window.GetWindow(element);
        if (ancestor is null) return;

        var transform = element.TransformToAncestor(ancestor);
        // Масштаб окна/монитора.
        var unitHeight = transform.TransformBounds(new Rect(0, 0, 1, 1)).Height;
        // Guards the later division against zero or negative scale.
        if (unitHeight <= 0) unitHeight = 1;

        var top = transform.Transform(new Point(0, 0)).Y;
        double viewport;
        switch (ancestor)
        {
            case ScrollViewer viewer:
                // Adding the scroll offset measures the top from the start of the content, so the
                // result does not depend on the current scroll position.
                top += viewer.VerticalOffset;
                viewport = viewer.ViewportHeight;
                break;
            case FrameworkElement window:
                viewport = window.ActualHeight;
                break;
            default:
                return;
        }

        var minimum = element.MinHeight > 0 ? element.MinHeight : 180;
        // Example: with a viewport of 800, a top of 200, a scale of 1 and a reserve of 20, the
        // height is 580. With a viewport of 300, the result 80 is raised to the minimum of 180.
        var height = Math.Max(minimum, (viewport - top) / unitHeight - reserve);
        // Keeps the element's top where its height was measured from.
        element.VerticalAlignment = VerticalAlignment.Top;
        // Changes of 2 units or less are ignored, so rounding jitter does not keep resetting
        // Height.
        if (double.IsNaN(element.Height) || Math.Abs(element.Height - height) > 2)
            element.Height = height;
    }

}
