/*
 * Shows a message as a styled WPF dialog built from the same inputs as MessageBox.Show: text,
 * caption, button set, icon kind and default result. The constructor fixes the result that a close
 * without a button gives, then builds the buttons. ShowStyledDialog runs the window modally and
 * returns the pressed button's result or that close result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChestnyZnakCli
{
    /// <summary>
    /// System MessageBox cannot be styled through brushes. Keep it available for
    /// native interop cases, but use this window for ordinary application dialogs.
    /// </summary>
    public partial class StyledMessageBoxWindow : Window
    {
        private MessageBoxResult _result;
        private readonly MessageBoxResult _closeResult;

        public StyledMessageBoxWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            InitializeComponent();
            Title = caption;
            // A blank caption puts the UiText.TrueAPI text in the title bar, while the window
            // Title keeps the raw caption.
            TitleText.Text = string.IsNullOrWhiteSpace(caption) ? UiText.TrueAPI : caption;
            MessageText.Text = message ?? UiText.Empty;
            ConfigureIcon(image);
            // The close result must be computed before AddButtons, because AddButton reads
            // _closeResult to choose which button Escape triggers. Starting _result from it means
            // a close by any path other than a result button returns it.
            _closeResult = CloseResult(buttons, defaultResult);
            _result = _closeResult;
            AddButtons(buttons, defaultResult);
        }

        public MessageBoxResult ShowStyledDialog(Window? owner)
        {
            // The owner is set only when it is visible and is not this window; otherwise the
            // dialog is centred on the screen.
            if (owner is { IsVisible: true } && owner != this)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            ShowDialog();
            return _result;
        }

        private void ConfigureIcon(MessageBoxImage image)
        {
            // MessageBoxImage aliases share values, so Hand and Stop show as Error, Exclamation as
            // Warning, and Asterisk and None take the information branch.
            var (glyph, background, foreground) = image switch
            {
                MessageBoxImage.Error =>
                    (UiText.StyledMessageError, "#F8DADA", "#962828"),
                MessageBoxImage.Warning =>
                    (UiText.StyledMessageWarning, "#FBEBB5", "#7D5A0A"),
                MessageBoxImage.Question =>
                    (UiText.StyledMessageQuestion, "#E1F0E4", "#1E6446"),
                _ => (UiText.StyledMessageInformation, "#E1F0E4", "#1E6446"),
            };
            IconText.Text = glyph;
            IconBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(background));
            IconText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground));
        }

        private void AddButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
        {
            // Buttons are added secondary first and primary last; each has an 8-pixel left margin.
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    AddButton(UiText.BtnCancel, MessageBoxResult.Cancel, false, defaultResult);
                    AddButton(UiText.BtnOk, MessageBoxResult.OK, true, defaultResult);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(UiText.BtnNo, MessageBoxResult.No, false, defaultResult);
                    AddButton(UiText.BtnYes, MessageBoxResult.Yes, true, defaultResult);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(UiText.BtnCancel, MessageBoxResult.Cancel, false, defaultResult);
                    AddButton(UiText.BtnNo, MessageBoxResult.No, false, defaultResult);
                    AddButton(UiText.BtnYes, MessageBoxResult.Yes, true, defaultResult);
                    break;
                default:
                    AddButton(UiText.BtnOk, MessageBoxResult.OK, true, defaultResult);
                    break;
            }
        }

        private void AddButton(string text, MessageBoxResult result, bool primary, MessageBoxResult defaultResult)
        {
            // IsDefault goes to the button matching defaultResult, or to the primary button when
            // defaultResult is None. IsCancel goes to Cancel, or to No when the close result is
            // No; for YesNo with no default, Escape then answers No.
            var button = new Button
            {
                Content = text,
                MinWidth = 92,
                Margin = new Thickness(8, 0, 0, 0),
                Tag = result,
                IsDefault = result == defaultResult || (defaultResult == MessageBoxResult.None && primary),
                IsCancel = result == MessageBoxResult.Cancel || (result == MessageBoxResult.No && _closeResult == MessageBoxResult.No),
            };
            // Only non-primary buttons get the secondary style from resources; FindResource throws
            // if the key is not found.
            if (!primary)
                button.Style = (Style)FindResource(UiText.SecondaryButtonStyle);
            button.Click += ResultButton_Click;
            ButtonsPanel.Children.Add(button);
        }

        private static MessageBoxResult CloseResult(MessageBoxButton buttons, MessageBoxResult defaultResult)
        {
            // An explicit default also becomes the close result. Otherwise YesNo closes as No,
            // OKCancel and YesNoCancel close as Cancel, and any other set closes as OK.
            if (defaultResult != MessageBoxResult.None) return defaultResult;
            return buttons switch
            {
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => MessageBoxResult.OK,
            };
        }

        private void ResultButton_Click(object sender, RoutedEventArgs e)
        {
            // Each button's Tag carries its result; a sender without one leaves _result at its
            // current value.
            if (sender is Button { Tag: MessageBoxResult tagged })
                _result = tagged;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _result = _closeResult;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, because WPF throws if it is
            // called otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
