/*
 * Turns a 1С spreadsheet label template into an editable label layout. Import first checks that
 * the file exists, its size and the {MXLCL} signature, then hands the text from the first group
 * onward to MxlParser. MxlParser turns brace groups into nested lists of doubles, strings and
 * sub-lists. Import reads the section sizes from that tree, collects top-level text cells and
 * joins caption/placeholder pairs. It stacks the fields down the label, inserts a square
 * LabelElementKind.Dm element first and validates the result.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ChestnyZnakCli;

/// <summary>
/// Reads a 1С .mxl label template (TSpreadsheetDocument, "MXLCL" magic) and converts the
/// textual parameters into a starting <see cref="LabelLayoutSettings"/> the user can fine-tune
/// in the designer. Row positions are taken from the second print section.
/// </summary>
public static class MxlLabelImporter
{
    /// <summary>
    /// Compared with the file length before anything is read, so a larger file is never loaded into
    /// memory.
    /// </summary>
    private const long MaximumFileBytes = 20L * 1024L * 1024L; // 20 MB guard

    /// <summary>Returns a layout that approximates the .mxl text positions inside the given label size.</summary>
    public static LabelLayoutSettings Import(string path, double widthMm, double heightMm)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Файл не найден.", path);
        if (info.Length > MaximumFileBytes) throw new InvalidOperationException("Файл .mxl слишком большой (> 20 МБ) — отказ по соображениям безопасности.");

        var full = File.ReadAllText(path, Encoding.UTF8);
        // The .mxl file may start with a BOM. The document is the group after the {MXLCL} signature.
        var brace = full.IndexOf('{', full.IndexOf('}') + 1);
        // After stripping a leading BOM, spaces and tabs, the text must begin with {MXLCL}, and
        // brace must point at a '{' after the first '}'; in "{MXLCL}{...}" it is the second '{'.
        if (!full.TrimStart('\uFEFF', ' ', '\t').StartsWith("{MXLCL}", StringComparison.Ordinal) || brace < 0)
            throw new InvalidOperationException("Файл не похож на 1С-шаблон печати: нет обязательной сигнатуры {MXLCL} или первой группы.");

        // The parser's cursor starts at that '{'; any text after the matching '}' is ignored.
        var parser = new MxlParser(full, brace);
        var root = parser.ParseGroup();

        // Section dimensions: the first two «{...},1,2,<n>» patterns in the top-level group.
        var section1Cols = FindSectionCount(root, occurrence: 0);
        var section2Cols = FindSectionCount(root, occurrence: 1);
        // Both sections must yield a count, although only the second one drives the row scaling
        // below.
        if (section1Cols < 1 || section2Cols < 1)
            throw new InvalidOperationException("Не удалось определить размеры секций печати (нет «NN,1,2,NN» в шаблоне).");

        var fields = FindTextFields(root);
        // Merging happens before layout, so a joined pair takes one row, not two.
        fields = MergeLabelValuePairs(fields);

        // Map each field's row proportionally onto the label height.
        FindsBarcodeObjectName(root);
        // Millimetres per 1С row: a 40 mm label with a 20-row second section gives 2 mm, so row 5
        // maps to (5 - 1) * 2 = 8 mm.
        var rowScale = heightMm / section2Cols;

        var settings = new LabelLayoutSettings
        {
            Name = Path.GetFileNameWithoutExtension(path),
            WidthMm = widthMm,
            HeightMm = heightMm,
            Elements = []
        };

        // Place fields sequentially so the label reads top-to-bottom. Each row's height is derived
        // from the count of fields, capped so the last row always fits inside the label.
        var pageLeft = 2d;
        var fieldWidth = Math.Max(3d, widthMm - pageLeft - 2d);
        var rowGap = 0.3d;
        var usableHeight = Math.Max(1d, heightMm - pageLeft - 0.3);
        // With width 58, height 40 and 5 fields: fieldWidth 54, usableHeight 37.7, 37.7 / 5 - 0.3
        // = 7.24 clamped to 4 mm, and font 7.2 clamped to 7 pt; 20 fields give 1.585, clamped to
        // 1.8 mm and 3.24 pt.
        var rowHeight = fields.Count == 0 ? 4d : Math.Clamp(usableHeight / fields.Count - rowGap, 1.8, 4.0);
        var fontPt = Math.Clamp(rowHeight * 1.8, 3, 7);
        var fieldStartY = 2d;
        var rowY = fieldStartY;
        foreach (var field in fields)
        {
            var rowAxis = Math.Clamp((field.Row - 1) * rowScale, 0, heightMm - 0.5);
            // Taking the larger of the running cursor and the proportional 1С position keeps
            // fields in reading order and stops them overlapping while there is room.
            var y = Math.Max(rowY, rowAxis);
            var h = rowHeight;
            // A field that would pass the bottom edge is pinned to it: height 40 and h 4 turn y 38
            // into 36.
            if (y + h > heightMm)
            {
                y = Math.Max(0, heightMm - h);
            }
            rowY = y + h + rowGap;

            var text = field.Text;
            LabelElementSetting element;
            // ProductName and TNVED placeholders become data-bound fields, the TNVED one a point
            // smaller but at least 3 pt. Any other text becomes static text whose caption is cut
            // to 24 characters plus "…", while the full text is kept in StaticText.
            if (text.Contains("ProductName", StringComparison.OrdinalIgnoreCase))
                element = new LabelElementSetting(LabelRenderSettings.ProductName, "Наименование (состав - через Ctrl+F в печатной форме)", true, "Field", pageLeft, y, fieldWidth, h, fontPt);
            else if (text.Contains("TNVED", StringComparison.OrdinalIgnoreCase))
                element = new LabelElementSetting("catalogField", "ТНВЭД код", true, "Field", pageLeft, y, fieldWidth, h, Math.Max(3, fontPt - 1)) { FieldKey = LabelDocument.Keys.Tnved };
            else
                element = new LabelElementSetting(LabelRenderSettings.StaticText, text.Length > 24 ? text[..24] + "…" : text, true, "Field", pageLeft, y, fieldWidth, h, fontPt)
                { StaticText = text };
            settings.Elements.Add(element);
        }
        // The marking code barcode goes to the top left at a sensible printable size: at least
        // 10 mm, but never more than the label's smaller side less 2 mm.
        var barcodeSide = Math.Min(Math.Max(Math.Min(widthMm, heightMm) * 0.55, 10), Math.Min(widthMm, heightMm) - 2);
        // Side is 55 % of the smaller label side, at least 10 mm, but never more than that side
        // less 2: 58×40 gives 22 mm, 20×15 gives 10 mm, 10×10 gives 8 mm. Inserting at index 0
        // puts it ahead of every text field.
        settings.Elements.Insert(0, new LabelElementSetting(LabelElementKind.Dm, "Код Честного знака", true, "Field", pageLeft, 2, barcodeSide, barcodeSide, 0));
        LabelLayoutStore.Validate(settings);
        return settings;
    }

    public static string Describe(int fieldCount, bool hasBarcodeObject) =>
        $"Шаблон разобран: {fieldCount} текст. полей, штрихкод " + (hasBarcodeObject ? "(назв. \"ПечатныйКодЧЗ_ШИ\")." : "не найден (для нанесения кода придётся вписать вручную).");

    // Scans the top-level group for the «{...},1,2,<n>» pattern and returns <n> of the given
    // occurrence, or -1 when there is none.
    private static int FindSectionCount(List<object?> root, int occurrence)
    {
        var found = 0;
        // A match is a group followed by 1, 2 and n with 1 ≤ n ≤ 5000, so root [{…}, 1, 2, 34]
        // returns 34 for occurrence 0; n is truncated to int.
        for (var i = 0; i + 3 < root.Count; i++)
            if (root[i] is List<object?> && IsNumber(root[i + 1], 1) && IsNumber(root[i + 2], 2) && root[i + 3] is double total && total >= 1 && total <= 5000)
            {
                if (found == occurrence) return (int)total;
                found++;
            }
        return -1;
    }
    /// <summary>
    /// The parser returns only doubles, so equality uses a 0.0001 tolerance.
    /// </summary>
    private static bool IsNumber(object? value, double expected) => value is double num && Math.Abs(num - expected) < 0.0001;

    private sealed record TextField(int Row, int Col, string Text);

    private static List<TextField> FindTextFields(List<object?> root)
    {
        var fields = new List<TextField>();
        for (var i = 0; i + 1 < root.Count; i++)
        {
            // A text cell is a top-level group whose first item is 16 and second the column, with
            // its row as the scalar just after the group: [{16, 3, {…{"ru","Цена"}}}, 7] yields
            // TextField(7, 3, "Цена"). Nested groups are not searched.
            if (root[i] is not List<object?> node || node.Count < 3 || !IsNumber(node[0], 16)) continue;
            if (node[1] is not double col || root[i + 1] is not double row) continue;
            var text = FindInnermostText(node[2]);
            if (!string.IsNullOrEmpty(text)) fields.Add(new TextField((int)row, (int)col, text!));
        }
        return fields;
    }
    private static List<TextField> MergeLabelValuePairs(List<TextField> fields)
    {
        var merged = new List<TextField>();
        for (var i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            // A plain caption followed by a bracketed placeholder becomes one field at the
            // caption's position, e.g. "Цена" + "[Price]" gives "Цена: [Price]", and i++ skips the
            // absorbed placeholder. Bracketed texts and ProductName/TNVED texts never absorb a
            // neighbour, and those two are never absorbed.
            var isLeader = f.Text.StartsWith('[') && f.Text.EndsWith(']');
            var isBolt = f.Text.Contains("ProductName", StringComparison.OrdinalIgnoreCase) || f.Text.Contains("TNVED", StringComparison.OrdinalIgnoreCase);
            if (!isLeader && !isBolt && i + 1 < fields.Count)
            {
                var next = fields[i + 1];
                if (next.Text.StartsWith('[') && next.Text.EndsWith(']') && !next.Text.Contains("ProductName", StringComparison.OrdinalIgnoreCase) && !next.Text.Contains("TNVED", StringComparison.OrdinalIgnoreCase))
                {
                    merged.Add(f with { Text = f.Text + ": " + next.Text });
                    i++;
                    continue;
                }
            }
            merged.Add(f);
        }
        return merged;
    }

    private static string? FindInnermostText(object? node)
    {
        if (node is not List<object?> list) return null;
        // The checks run before recursion, so the first two-string list found in depth-first order
        // wins: {"ru","Текст"} yields "Текст". Non-list input yields null.
        if (list.Count == 2 && list[0] is string && list[1] is string s) return s;
        foreach (var item in list) { var t = FindInnermostText(item); if (t is not null) return t; }
        return null;
    }

    private static bool FindsBarcodeObjectName(List<object?> root)
    {
        var found = false;
        // Matches any three-item list that starts with 1 and has a name containing "Bar", "КодЧЗ"
        // or "ЧестныйЗнак", ignoring case. Once found is set, later visits return at once, but
        // Walk still traverses the whole tree.
        Walk(root, node => { if (found) return; if (node is List<object?> list && list.Count == 3 && IsNumber(list[0], 1) && list[1] is string name && (name.Contains("Bar", StringComparison.OrdinalIgnoreCase) || name.Contains("КодЧЗ", StringComparison.OrdinalIgnoreCase) || name.Contains("ЧестныйЗнак", StringComparison.OrdinalIgnoreCase))) found = true; });
        return found;
    }
    /// <summary>
    /// Pre-order: the node itself is visited before its children, and scalars are visited too.
    /// </summary>
    private static void Walk(object? node, Action<object?> visit) { visit(node); if (node is List<object?> list) foreach (var item in list) Walk(item, visit); }
}

/// <summary>
/// Recursive-descent parser for the brace format. It handles comma-separated values in braces, an
/// optional trailing comma, quoted strings with doubled quotes as escapes, and bare scalars.
/// </summary>
internal sealed class MxlParser
{
    private readonly string _text;
    /// <summary>
    /// Single cursor shared by all methods; each parse step leaves it just past what it consumed.
    /// </summary>
    private int _pos;
    public MxlParser(string text, int start) { _text = text; _pos = start; }

    public List<object?> ParseGroup()
    {
        Expect('{');
        var list = new List<object?>();
        SkipWhitespace();
        // "{}" yields an empty list.
        if (Peek() == '}') { _pos++; return list; }
        while (true)
        {
            list.Add(ParseValue());
            SkipWhitespace();
            var sep = Peek();
            // A comma directly before '}' is accepted, so "{1,2,}" yields [1, 2].
            if (sep == ',') { _pos++; SkipWhitespace(); if (Peek() == '}') { _pos++; break; } continue; }
            if (sep == '}') { _pos++; break; }
            // End of text lands here too, because Peek returns '\0'.
            throw new InvalidOperationException($"Ожидалось ',' или '}}' в позиции {_pos}.");
        }
        return list;
    }

    private object? ParseValue()
    {
        SkipWhitespace();
        var c = Peek();
        if (c == '{') return ParseGroup();
        if (c == '"') return ParseString();
        return ParseScalar();
    }

    private string ParseString()
    {
        _pos++; // opening quote
        var sb = new StringBuilder();
        while (_pos < _text.Length)
        {
            var c = _text[_pos];
            if (c == '"')
            {
                // A doubled quote is an escaped quote: "a""b" yields a"b.
                if (_pos + 1 < _text.Length && _text[_pos + 1] == '"') { sb.Append('"'); _pos += 2; continue; }
                _pos++;
                return sb.ToString();
            }
            sb.Append(c); _pos++;
        }
        throw new InvalidOperationException("Незакрытая строка в .mxl.");
    }

    private object ParseScalar()
    {
        var start = _pos;
        while (_pos < _text.Length && _text[_pos] is not '"' and not ',' and not '{' and not '}') _pos++;
        // A scalar runs to the next quote, comma or brace and is trimmed. " 12 " becomes 12.0, a
        // word stays a string, and an empty slot between two commas becomes "".
        var raw = _text[start.._pos].Trim();
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : raw;
    }

    private void SkipWhitespace() { while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++; }
    /// <summary>
    /// Returning '\0' at the end lets callers fail on a mismatch instead of an index exception.
    /// </summary>
    private char Peek() => _pos < _text.Length ? _text[_pos] : '\0';
    private void Expect(char c)
    {
        // Whitespace is skipped first, so the group may start after leading blanks.
        SkipWhitespace();
        if (Peek() != c) throw new InvalidOperationException($"Ожидался '{c}' в позиции {_pos}.");
        _pos++;
    }
}
