/*
 * Builds a notification card in code, fades it into a stack panel in the main window, and removes
 * it after a time that grows with the text length. TryShow returns false and shows nothing when
 * there is no visible main window or no StackPanel named NotificationToasts, so callers can tell
 * that nothing appeared. Each toast has its own DispatcherTimer and a Close routine that both the
 * timer tick and the close button call. After each addition the panel is trimmed to its newest
 * four cards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ChestnyZnakCli;

/// <summary>
/// Transient in-app notifications, shown as stacked toasts in a
/// <see cref="StackPanel"/> named NotificationToasts in the main window;
/// Toasts.TryShow adds toasts to it and removes them after a few seconds.
/// </summary>
public static class Toasts
{
    public enum Kind { Success, Warning, Error, Information }

    public static bool TryShow(string text, string caption, Kind kind)
    {
        var window = Application.Current?.MainWindow as MainWindow;
        if (window is null || !window.IsVisible)
            return false;

        var toastsObj = window.FindName("NotificationToasts");
        if (toastsObj is not StackPanel panel)
            return false;

        // Success and Information share the default green palette; only Warning and Error get
        // colours of their own.
        var (background, border, accent) = kind switch
        {
            Kind.Warning => (Color.FromRgb(255, 248, 225), Color.FromRgb(240, 214, 140), Color.FromRgb(176, 128,  20)),
            Kind.Error => (Color.FromRgb(253, 236, 236), Color.FromRgb(238, 180, 180), Color.FromRgb(180,  50,  50)),
            _ => (Color.FromRgb(232, 245, 239), Color.FromRgb(170, 212, 194), Color.FromRgb( 47, 125, 107)),
        };

        var captionLabel = new TextBlock
        {
            Text = caption,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent),
            TextWrapping = TextWrapping.Wrap
        };
        // FindResource throws when the application resources lack MutedForeground or
        // IconButtonStyle, so both keys must be defined before any toast is shown.
        var messageLabel = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = (Brush)Application.Current.FindResource("MutedForeground")
        };
        var closeButton = new Button
        {
            Content = "✕",
            Padding = new Thickness(0),
            Width = 26,
            MinHeight = 26,
            Height = 26,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Style = (Style)Application.Current.FindResource("IconButtonStyle")
        };

        var textStack = new StackPanel();
        textStack.Children.Add(captionLabel);
        textStack.Children.Add(messageLabel);
        // The text column takes the remaining width and wraps, while the close button keeps its
        // auto width on the right.
        var contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        contentGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        contentGrid.Children.Add(textStack);
        Grid.SetColumn(closeButton, 1);
        contentGrid.Children.Add(closeButton);

        // The card starts fully transparent; the animation that runs right after it is added to
        // the panel raises its opacity to 1 over 180 ms.
        var toast = new Border
        {
            Background = new SolidColorBrush(background),
            BorderBrush = new SolidColorBrush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 8, 12),
            Margin = new Thickness(0, 8, 0, 0),
            Child = contentGrid,
            Opacity = 0,
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 2,
                Opacity = 0.15,
                Color = Colors.Black
            }
        };

        panel.Children.Add(toast);

        toast.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        // Longer messages stay on screen longer; short messages disappear sooner.
        var lifetimeSeconds = Math.Clamp(3.0 + text.Length / 40.0, 4.0, 9.0);

        // For example, 120 characters give 3 + 3 = 6 s. An empty text gives 3, which is raised to
        // the 4 s floor. 400 characters give 13, which is capped at 9 s.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(lifetimeSeconds)
        };

        void Close()
        {
            // Stopping the timer first keeps a later tick from starting another fade. The card
            // leaves the panel only when the fade to 0 has completed.
            timer.Stop();
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (_, _) => panel.Children.Remove(toast);
            toast.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        // A hovered toast stays; it closes on the first tick after the cursor has left.
        timer.Tick += (_, _) => { if (!toast.IsMouseOver) Close(); };
        closeButton.Click += (_, _) => Close();
        timer.Start();

        // Keep the stack short so the feed never covers the whole window.
        while (panel.Children.Count > 4)
            panel.Children.RemoveAt(0);

        return true;
    }
}
