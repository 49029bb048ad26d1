using System.Xml;

namespace ChestnyZnakCli;
internal static class LargeCodeWorksheet
{
    /// <summary>Собрать текст ячейки из вложенных текстовых элементов; экранированные последовательности раскодируются.</summary>
    private static string ReadText(XmlReader reader)
    {
        if (reader.IsEmptyElement) return "";
        // Only descendants of the cell element are read. The loop stops at the first node that is
        // back at the cell's own depth.
        var depth = reader.Depth;
        var text = "";
        while (reader.Read() && reader.Depth > depth)
        {
            if (reader.NodeType == XmlNodeType.Element && (reader.LocalName == LargeCodeRes.Text || reader.LocalName == LargeCodeRes.PhoneticText))
                text += reader.ReadString();
        }
        // Decoding is skipped unless the escape marker is present, so plain text comes back
        // unchanged.
        if (!text.Contains(LargeCodeRes.EscapeMarker, StringComparison.OrdinalIgnoreCase)) return text;
        return XmlConvert.DecodeName(text);
    }
}
