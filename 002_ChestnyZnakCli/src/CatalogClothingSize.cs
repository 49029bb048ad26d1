/*
 * Checks and tidies the primary clothing size, stored as attribute 35 with the size system in its
 * value type. ValidatePrimary finds those attributes, requires at least one when asked, rejects
 * any without a value or system, and rewrites each value through Normalize. Normalize enforces the
 * format for the Russian and international systems.
 */
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

internal static class CatalogClothingSize
{
    // The size systems of attribute 35 (its value types), as the guide below names them.
    internal const string International = "МЕЖДУНАРОДНЫЙ";
    internal const string Russian = "РОССИЯ";
    internal const string NaN = "РОСТ-ОГ";
    internal const string Guide =
        "МЕЖДУНАРОДНЫЙ — S, M, L, XL. РОССИЯ — 48 или сдвоенный размер 50-52. " +
        "РОСТ-ОГ — рост и полный обхват груди в сантиметрах, например 176-104. " +
        "В Excel один размер занимает одну строку.";
    internal const string MissingPrimary =
        "Заполните «Размер одежды / изделия» и выберите систему размера. " +
        "Поле «Размер в иных системах измерения» используется для дополнительного размера.";
    internal const string RequiredOrConvertibleMessage =
        "Размер одежды обязателен для этой категории: заполните «Размер одежды / изделия» и укажите " +
        "систему размера (" + International + ", " + Russian + " или " + NaN + "), в которой его можно проверить.";

    internal static void ValidatePrimary(IEnumerable<NationalCatalogFeedAttribute> attributes, bool required)
    {
        var values = attributes.Where(a => a.AttributeId == 35).ToList();
        if (required && values.Count == 0)
            throw new InvalidOperationException(MissingPrimary);
        foreach (var attribute in values)
        {
            // A system given as only a slash, with or without spaces, counts as missing.
            if (string.IsNullOrWhiteSpace(attribute.Value) ||
                string.IsNullOrWhiteSpace(attribute.ValueType) ||
                attribute.ValueType.Trim() == "/")
                throw new InvalidOperationException(MissingPrimary);
            // The value is replaced in place, so callers see the normalised size in the same
            // attribute objects.
            attribute.Value = Normalize(attribute.Value, attribute.ValueType);
        }
    }

    internal static string Normalize(string value, string system)
    {
        // Hyphens, en dashes and em dashes, with any spaces around them, become one hyphen: 50 –
        // 52 becomes 50-52.
        value = Regex.Replace(value.Trim(), @"\s*[-–—]\s*", "-");
        // The Russian system takes two digits, optionally followed by a hyphen and two more; 48
        // and 50-52 pass, while 4 or 48-5 throw.
        if (system == "РОССИЯ" && !Regex.IsMatch(value, @"^\d{2}(?:-\d{2})?$"))
            throw new InvalidOperationException(
                "Для системы РОССИЯ размер должен быть одинарным, например 48, " +
                "или сдвоенным, например 50-52.");
        // An international size may hold no digit, and a valid one is returned upper-cased, so xl
        // becomes XL; other systems, including РОСТ-ОГ, get only the dash tidying.
        if (system == "МЕЖДУНАРОДНЫЙ" && Regex.IsMatch(value, @"\d", RegexOptions.IgnoreCase))
            throw new InvalidOperationException(
                "Для системы МЕЖДУНАРОДНЫЙ укажите буквенный размер, например S, M, L или XL.");
        return system == "МЕЖДУНАРОДНЫЙ" ? value.ToUpperInvariant() : value;
    }
}
