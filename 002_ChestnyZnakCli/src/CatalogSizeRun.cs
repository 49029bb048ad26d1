namespace ChestnyZnakCli;

/// <summary>
/// Names of the cards of a size run (the catalog editor's batch) and the check of the target
/// gender against the TN VED code.
/// </summary>
internal static class CatalogSizeRun
{
    /// <summary>
    /// A light-industry card of the run: its base name and its size, so "Футболка мужская AB-12"
    /// and "XL" give "Футболка мужская AB-12, размер XL". An empty size leaves the base name.
    /// </summary>
    public static string BuildSizedName(string baseName, string size)
    {
        var name = baseName.Trim();
        var value = size.Trim();
        return value.Length == 0 ? name : $"{name}, размер {value}";
    }

    /// <summary>
    /// A card of another group's run differs by the value of its axis attribute, named by the
    /// axis label (GroupGuide.AxisFor). The descriptor (a gender or descriptive feature, or the
    /// kind of garment) follows the base name unless the name already holds it: "Колготки",
    /// "торговое наименование", "Ночка 40 den" and "детские" give "Колготки детские, торговое
    /// наименование Ночка 40 den".
    /// </summary>
    public static string BuildAxisName(string baseName, string axisLabel, string size, string? descriptor)
    {
        var name = baseName.Trim();
        var feature = (descriptor ?? "").Trim();
        if (feature.Length > 0 && !name.Contains(feature, StringComparison.OrdinalIgnoreCase))
            name += " " + feature;
        var label = axisLabel.Trim();
        return $"{name}, {(label.Length > 0 ? label + " " : "")}{size.Trim()}";
    }

    /// <summary>
    /// Bicycles of a run differ by the axis value with its unit (the value type). A run of one
    /// card keeps the base name; in a longer run each name gets its value: "Велосипед горный",
    /// "26", 3 and "дюйм" give "Велосипед горный, 26 дюйм".
    /// </summary>
    public static string BuildBicycleName(string baseName, string size, int count, string? valueType)
    {
        var name = baseName.Trim();
        if (count <= 1) return name;
        var unit = (valueType ?? "").Trim();
        return $"{name}, {size.Trim()}{(unit.Length > 0 ? " " + unit : "")}";
    }

    /// <summary>
    /// Chapters 61 and 62 of TN VED tell garments for men or boys from those for women or girls
    /// by the heading: 6101, 6103, 6105, 6107, 6201, 6203, 6205 and 6207 are men's, the even
    /// headings after them women's. A gender of the other sex gives the message; any other code
    /// or gender (unisex, children's, none) gives null.
    /// </summary>
    public static string? GenderConflict(string tnved, string? gender)
    {
        var digits = new string(tnved.Where(char.IsDigit).ToArray());
        if (digits.Length < 4 || !int.TryParse(digits[..4], out var heading)) return null;
        var garment = heading is >= 6101 and <= 6108 or >= 6201 and <= 6208;
        if (!garment) return null;
        var mens = heading % 2 == 1;
        var value = (gender ?? "").Trim().ToUpperInvariant();
        var male = value.Contains("МУЖ") || value.Contains("МАЛЬЧ");
        var female = value.Contains("ЖЕН") || value.Contains("ДЕВ");
        if (mens ? !female || male : !male || female) return null;
        return $"Код ТН ВЭД {digits[..4]} — одежда {(mens ? "мужская или для мальчиков" : "женская или для девочек")}, " +
               $"а выбран пол «{gender!.Trim()}». Проверьте код ТН ВЭД или пол.";
    }
}
