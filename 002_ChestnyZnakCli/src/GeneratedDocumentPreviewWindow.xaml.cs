/*
 * Shows a generated document's title and text in a window, filled once at construction.
 */
using System.Windows;

namespace ChestnyZnakCli;

public partial class GeneratedDocumentPreviewWindow : Window
{
    public GeneratedDocumentPreviewWindow(string title, string content)
    {
        InitializeComponent();
        TitleText.Text = title;
        ContentText.Text = content;
    }
}
