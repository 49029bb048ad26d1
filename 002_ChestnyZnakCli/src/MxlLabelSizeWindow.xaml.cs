/*
 * Dialog that reads a label width and height in millimetres, requires each to be between 10 and
 * 300, and on success stores both and closes with a true result.
 */
using System.Windows;

namespace ChestnyZnakCli;

/// <summary>
/// Окно запроса размера этикетки для MXL-файла.
/// </summary>
public partial class MxlLabelSizeWindow : Window
{
    public double WidthMm { get; private set; }
    public double HeightMm { get; private set; }

    public MxlLabelSizeWindow()
    {
        InitializeComponent();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        const double minMm = 10;
        const double maxMm = 300;

        // Width is checked first. A failure shows its message and keeps the window open.
        if (!TryParse(WidthTextBox.Text, out var width) || width < minMm || width > maxMm)
        {
            ErrorText.Text = j.daltedor.vyk();
            return;
        }

        if (!TryParse(HeightTextBox.Text, out var height) || height < minMm || height > maxMm)
        {
            ErrorText.Text = j.daltedor.vyl();
            return;
        }

        WidthMm = width;
        HeightMm = height;
        // Setting DialogResult closes the window after both values are stored.
        DialogResult = true;
    }

    /// <summary>
    /// Commas become dots under invariant culture, so "12,5" and "12.5" both give 12.5.
    /// </summary>
    private static bool TryParse(string text, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
}
