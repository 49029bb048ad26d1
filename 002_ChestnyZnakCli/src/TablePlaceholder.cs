/*
 * Draws a caption over an empty DataGrid through an adorner, once the grid sits in a visual tree
 * that has an adorner layer. Setting the attached Text property on a grid subscribes handlers to
 * the grid's events. Those handlers create the adorner on Loaded, remove it on Unloaded, and
 * request a redraw when the items, size or visibility change. On each render the adorner reads the
 * current Text from the grid, so changing the text needs no new adorner.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ChestnyZnakCli;

/// <summary>
/// Empty-state hint for a <see cref="System.Windows.Controls.DataGrid"/>:
/// when the grid has no items and is visible, a centered caption is rendered
/// inside the grid's client area (below the header row) by an adorner.
/// </summary>
public static class TablePlaceholder
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(TablePlaceholder),
            new PropertyMetadata(null, OnTextChanged));

    public static string? GetText(DependencyObject element) =>
        (string?)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string? value) =>
        element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only DataGrid targets are handled; on any other element the value is stored but nothing
        // is drawn.
        if (d is not System.Windows.Controls.DataGrid grid)
            return;

        // Every handler below captures these locals, so they hold the current adorner and the
        // layer it was added to.
        PlaceholderAdorner? adorner = null;
        AdornerLayer? attachedLayer = null;

        void EnsureAttached()
        {
            var layer = AdornerLayer.GetAdornerLayer(grid);
            if (layer == null)
                return;
            // Skips re-adding when the grid loads again into the same adorner layer. If the layer
            // has changed, the old adorner is first removed from its former layer and a fresh one
            // is added.
            if (adorner != null && ReferenceEquals(layer, attachedLayer))
                return;

            if (adorner != null && attachedLayer != null)
                attachedLayer.Remove(adorner);

            adorner = new PlaceholderAdorner(grid);
            layer.Add(adorner);
            attachedLayer = layer;
        }

        grid.Loaded += (_, _) => EnsureAttached();
        grid.Unloaded += (_, _) =>
        {
            if (adorner != null && attachedLayer != null)
                attachedLayer.Remove(adorner);
            adorner = null;
            attachedLayer = null;
        };
        ((INotifyCollectionChanged)grid.Items).CollectionChanged += (_, _) => adorner?.InvalidateVisual();
        grid.SizeChanged += (_, _) => adorner?.InvalidateVisual();
        grid.IsVisibleChanged += (_, _) =>
        {
            if (adorner != null)
            {
                adorner.Visibility = grid.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                adorner.InvalidateVisual();
            }
        };
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly System.Windows.Controls.DataGrid _grid;

        public PlaceholderAdorner(System.Windows.Controls.DataGrid grid) : base(grid)
        {
            _grid = grid;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Draws nothing while the grid has items or is hidden. The collection, size and
            // visibility handlers call InvalidateVisual, so this check runs again after each
            // change.
            if (_grid.Items.Count > 0 || !_grid.IsVisible)
                return;

            var hint = TablePlaceholder.GetText(_grid) ?? "";
            if (hint.Length == 0)
                return;

            var actualWidth = _grid.ActualWidth;
            var actualHeight = _grid.ActualHeight;

            var typeface = new Typeface(_grid.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(
                hint,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                new SolidColorBrush(Color.FromRgb(116, 132, 125)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(120, actualWidth - 80),
                TextAlignment = TextAlignment.Left
            };

            // For example, take a 600×400 grid with text 200 wide and 18 high. The width cap is
            // max(120, 520) = 520, so panelWidth = 200 and panelX = max(20, 200) = 200. Then
            // panelY = max(52, 34 + (366 − 18) / 2) = 208. The floors keep the text in place on
            // very small grids.
            var panelWidth = Math.Min(formatted.WidthIncludingTrailingWhitespace, Math.Max(120, actualWidth - 80));
            var panelHeight = formatted.Height;
            var panelX = Math.Max(20, (actualWidth - panelWidth) / 2);
            var panelY = Math.Max(52, 34 + (Math.Max(0, actualHeight - 34) - panelHeight) / 2);

            // The rounded background extends 18 px to the left and right of the text and 10 px
            // above and below it, giving Rect(182, 198, 236, 38) for the example above.
            var container = new Rect(panelX - 18, panelY - 10, panelWidth + 36, panelHeight + 20);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromRgb(248, 251, 250)),
                new Pen(new SolidColorBrush(Color.FromRgb(207, 225, 218)), 1),
                container,
                12,
                12);
            dc.DrawText(formatted, new Point(panelX, panelY));
        }
    }
}
