/*
 * Shows document bytes as indented XML, or as plain decoded text when the bytes do not parse as
 * XML.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace ChestnyZnakCli;
public partial class EdoContentWindow : Window
{
    public EdoContentWindow(byte[] content, string title)
    {
        InitializeComponent(); Title = title;
        try
        {
            // Registering code pages makes Windows-1251 and similar encodings usable by the XML
            // loader and the fallback decoder.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = new MemoryStream(content, writable: false);
            ContentTextBox.Text = XDocument.Load(stream).ToString();
        }
        catch { ContentTextBox.Text = DecodeXmlText(content); }
    }
    private static string DecodeXmlText(byte[] content)
    {
        // Looks for the encoding name only in the first 300 bytes; otherwise decodes as UTF-8.
        var ascii = Encoding.ASCII.GetString(content, 0, Math.Min(content.Length, 300));
        return ascii.Contains("windows-1251", StringComparison.OrdinalIgnoreCase) || ascii.Contains("cp1251", StringComparison.OrdinalIgnoreCase)
            ? Encoding.GetEncoding(1251).GetString(content)
            : Encoding.UTF8.GetString(content);
    }
}
