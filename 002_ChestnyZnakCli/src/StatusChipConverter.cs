/*
 * Picks the background or text brush of a status chip from a code's status string, for one-way WPF
 * binding. CodeRowColors.Classify sorts the status into one of three colour groups, each with its
 * own pair of brushes, and any other group gets the neutral pair.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WpfConverter = System.Windows.Data.IValueConverter;
using WpfMediaBrush = System.Windows.Media.Brush;
using WpfMediaBrushes = System.Windows.Media.Brushes;
using WpfMediaColor = System.Windows.Media.Color;

namespace ChestnyZnakCli
{
    /// <summary>Переводит техстатус кода в цвет плашки: красный, зелёный, жёлтый
    /// или нейтральный серый. С параметром CodeStatusTextColor возвращает цвет текста,
    /// без него — цвет фона.</summary>
    public sealed class StatusChipConverter : WpfConverter
    {
        // Кисти неизменяемы и общедоступны: держим их static readonly и замораживаем.
        private static readonly SolidColorBrush RedBack = B(0xF8, 0xDA, 0xDA);
        private static readonly SolidColorBrush RedText = B(0x96, 0x28, 0x28);
        private static readonly SolidColorBrush GreenBack = B(0xD3, 0xED, 0xDF);
        private static readonly SolidColorBrush GreenText = B(0x1E, 0x64, 0x46);
        private static readonly SolidColorBrush YellowBack = B(0xFB, 0xEB, 0xB5);
        private static readonly SolidColorBrush YellowText = B(0x7D, 0x5A, 0x0A);
        private static readonly SolidColorBrush NeutralBack = B(0xEB, 0xF0, 0xEE);
        private static readonly SolidColorBrush NeutralText = B(0x46, 0x55, 0x50);
        private static readonly SolidColorBrush None = B(0xFF, 0xFF, 0xFF);

        /// <summary>
        /// Freezing makes each brush read-only, which lets the single static instances be shared by
        /// every binding and across threads.
        /// </summary>
        private static SolidColorBrush B(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(WpfMediaColor.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var status = value?.ToString() ?? UiText.Empty;
            // The parameter must match UiText.CodeStatusTextColor exactly, compared ordinally, to
            // get a text brush; any other parameter, including null, gives a background brush.
            bool isText = string.Equals(parameter as string, UiText.CodeStatusTextColor, StringComparison.Ordinal);
            // A null, empty or blank status gets no background at all (Transparent) but still a
            // neutral text colour, so an empty cell shows no chip.
            if (string.IsNullOrWhiteSpace(status))
                return isText ? NeutralText : WpfMediaBrushes.Transparent;
            var color = CodeRowColors.Classify(status);
            if (color == UiText.CodeColorRed) return isText ? RedText : RedBack;
            if (color == UiText.CodeColorGreen) return isText ? GreenText : GreenBack;
            if (color == UiText.CodeColorYellow) return isText ? YellowText : YellowBack;
            // Statuses that Classify places in none of the three groups fall back to the neutral
            // pair.
            return isText ? NeutralText : NeutralBack;
        }

        // Только однонаправленное отображение — обратного преобразования нет.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
