/*
 * Sets a TextBlock's text and margin only when a value is given, and returns the same block so
 * calls can be chained.
 */
namespace ChestnyZnakCli;

using System.Windows;
using System.Windows.Controls;

internal static class TextBlockExtensions
{
    public static TextBlock With(this TextBlock block, string? text = null, Thickness? margin = null)
    {
        if (text != null) block.Text = text;
        if (margin != null) block.Margin = margin.Value;
        return block;
    }
}
