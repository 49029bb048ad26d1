/*
 * Checks product attributes against rules for the Честный знак catalogue. A fixed table of
 * commodity-code groups, matched by leading digits, backs the code descriptions. HintFor, Check
 * and Clean each lowercase the attribute name, replace ё with е, and pick the rule from the first
 * keyword the name contains. Check returns an error text or null. Clean returns the value in the
 * form to send, preferring the exact spelling from a preset list. Check compares article and code
 * values against the shared CurrentTnved, so that value must be set before checking.
 */
namespace ChestnyZnakCli;

/// <summary>
/// Each prefix is a two-digit string compared against the leading digits of a code.
/// </summary>
public sealed record ProductGroupInfo(string[] Prefixes, string Name, string Note);

// Справочник групп ТН ВЭД и подсказок по атрибутам. На его основе строится
// фильтр атрибутов под реальные товары кода и очистка введённых значений,
// чтобы Честный знак не отклонял карточку.
public static class AttributeGuidance
{
    /// <summary>
    /// Group code that Check compares a 10- or 4-digit article or code value against; empty means that
    /// comparison never rejects.
    /// </summary>
    public static string CurrentTnved { get; set; } = "";

    /// <summary>
    /// Some prefixes appear in more than one group: 95, 85, 20, 39, 40 and 82. GroupFor returns the
    /// first group in this order, so moving entries changes which group a code gets.
    /// </summary>
    public static readonly IReadOnlyList<ProductGroupInfo> Groups = new[]
    {
        new ProductGroupInfo(new[] { "61", "62", "63", "65", "64", "42", "43", "71", "95" },
            "Легкая промышленность",
            "одежда, бельё, головные уборы, перчатки, трикотаж, декор текстиля, аксессуары"),
        new ProductGroupInfo(new[] { "48", "39", "27", "66", "40" },
            "Бумага, упаковка и бытовые товары",
            "канцелярия, упаковка, посуда, гигиена, уборка"),
        new ProductGroupInfo(new[] { "94", "95", "69" },
            "Мебель, игрушки и детская группа",
            "мебель, чехлы, текстиль, ковры, игрушки, подгузники и пелёнки для детей"),
        new ProductGroupInfo(new[] { "91", "85" },
            "Часы, украшения и электротовары",
            "часы, ювелирные изделия, мелкая электроника и аксессуары"),
        new ProductGroupInfo(new[] { "73", "82", "83" },
            "Металл и хоз-инструмент",
            "металлические изделия, инструмент, крепёж, скобяные товары"),
        new ProductGroupInfo(new[] { "30", "33" },
            "Фарма и косметика",
            "лекарственные и медицинские изделия, средства гигиены и косметики"),
        new ProductGroupInfo(new[] { "19", "20", "21" },
            "Пищевая продукция",
            "консервы, соусы, приправы и другие пищевые товары"),
        new ProductGroupInfo(new[] { "84", "85" },
            "Электроника",
            "компьютерная, бытовая и коммуникационная техника"),
        new ProductGroupInfo(new[] { "28", "29", "38" },
            "Химия",
            "средства бытовой химии, чистящие и моющие средства"),
        new ProductGroupInfo(new[] { "16" },
            "Вода",
            "вода, минеральная вода, безалкогольные напитки, морсы"),
        new ProductGroupInfo(new[] { "20" },
            "Пряности",
            "приправы, специи, смеси специй и пряностей"),
        new ProductGroupInfo(new[] { "96" },
            "Отдых, карандаши, шариковые ручки",
            "карандаши чернографитные, шариковые ручки, фломастеры, игры и игрушки"),
        new ProductGroupInfo(new[] { "39", "40" },
            "Пластиковая посуда",
            "одноразовая посуда из полимеров, контейнеры, ёмкости пластиковые"),
        new ProductGroupInfo(new[] { "81", "82" },
            "Труба металлическая (стальные)",
            "трубы стальные бесшовные и сварные, фитинги, фасонные изделия"),
        new ProductGroupInfo(new[] { "44", "49" },
            "Пеллеты",
            "пеллеты (топливные гранулы) из древесины, биомассы, торфа"),
    };

    /// <summary>
    /// Returns null for null input or for input with fewer than two digits. Spaces and dots are
    /// dropped before matching. For example, "6104.43" becomes "610443" and matches prefix "61" of
    /// the first group.
    /// </summary>
    public static ProductGroupInfo? GroupFor(string tnved)
    {
        var digits = new string((tnved ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 2) return null;
        return Groups.FirstOrDefault(g => g.Prefixes.Any(p => digits.StartsWith(p, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Returns "" when there are no digits. The digit-count note is left out for codes of 10 or
    /// more digits. For example, "6104" gives "код ТН ВЭД: 4 цифр(ы) — раздел: Легкая
    /// промышленность. …". With 10 digits and no group, the text starts with ". К этому коду…".
    /// </summary>
    public static string DescribeTnved(string tnved)
    {
        var digits = new string((tnved ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return "";
        var group = GroupFor(digits);
        var level = digits.Length >= 10 ? "" : $"код ТН ВЭД: {digits.Length} цифр(ы)";
        return group == null
            ? $"{level}. К этому коду нет сохранённых атрибутов."
            : $"{level} — раздел: {group.Name}. {group.Note}";
    }

    // Подсказка для поля «что вводить» — то, что Честный знак не отображает,
    // но о чём честно предупреждает при карточке.
    public static string HintFor(string attributeName, bool required, bool hasPresets)
    {
        // The branches are tested top to bottom and the first keyword found wins. For example,
        // "Страна производства" hits "страна" before "производств". "Состав (процент)" takes the
        // percent hint before the plain "состав" one.
        var n = Normalize(attributeName);
        var hint =
            n.Contains("цвет") ? "цвет на русском с заглавной буквы: Чёрный, Синий, Зелёный, Красный, Бордовый, Песочный, Молочный, Белый. Неподходящее название будет отброшено." :
            n.Contains("год") && !n.Contains("выпуск") ? "только год, например 2024." :
            n.Contains("состав") && (n.Contains("процент") || n.Contains("проц")) ? "проценты волокон через запятую, например 80,20." :
            n.Contains("состав") ? "перечень материалов через запятую: например Хлопок или Полиэстер, Эластан." :
            n.Contains("материал") ? "материалы с долей в процентах, в сумме ровно 100%, например Хлопок 80%, Эластан 20%." :
            n.Contains("страна") || n.Contains("происхожден") ? "одна из предложенных стран." :
            n.Contains("нано") || n.Contains("национ") || n.Contains("сертифик") ? "только Да или Нет." :
            n.Contains("температур") ? "только число в градусах Цельсия, например 7." :
            n.Contains("артикул") || n.Contains("кодтнвэд") ? "ровно 10 цифр кода ТН ВЭД (специя — код 0910…). Код 4-значный — только GTIN." :
            n.Contains("сорт") ? "один из предложенных сортов на английском: Arabica, Robusta, Colombia, Columbia, Brazil, Mexico, Kenya, Vietnam, Ethiopia, India, Yemen." :
            n.Contains("размер") || n.Contains("бренд") || n.Contains("вид") ? "название из предложенных значений." :
            n.Contains("модель") ? "строчными буквами, без пробелов." :
            n.Contains("объем") || n.Contains("объём") ? "число в литрах через точку: 5.6, без «л» и без лишних символов." :
            n.Contains("вес") || n.Contains("масс") ? "число в килограммах через точку, например 0.5." :
            n.Contains("диаметр") || n.Contains("марка") || n.Contains("проч") ? "числом или строчными буквами." :
            n.Contains("назначен") || n.Contains("применен") ? "для чего используется товар, например травяной чай." :
            n.Contains("дата") || n.Contains("изготовлен") || n.Contains("производств") ? "только дата в формате ДД.ММ.ГГГГ, например 05.08.2024." :
            hasPresets ? "выберите одно из предложенных значений — иначе группа будет отклонена." :
            "";
        // The generic required message appears only when no keyword matched and there are no
        // presets. With presets, the preset hint is already non-empty.
        if (hint.Length == 0 && required) hint = "обязательный атрибут: без значения группа получит ошибку.";
        return hint;
    }

    // Проверяет введённое значение атрибута и возвращает текст ошибки либо
    // null, если значение пройдёт. Правила извлечены из реальных отвергнутых
    // групп кодов: Честный знак отклоняет не наличие атрибута, а кривое
    // значение (цвет не из словаря, % состава не 100, объём не чистое число,
    // температура со знаком °, артикул не 10 цифр). Ловить это до его проверки
    // дешевле, чем получать отказ всей группы.
    public static string? Check(string attributeName, string value, bool required,
        IReadOnlyList<string> presets, int presetCountLimit = 100)
    {
        // Surrounding whitespace is ignored for every rule, so "  " counts as empty.
        var v = (value ?? "").Trim();
        var n = Normalize(attributeName);

        if (v.Length == 0)
            return required ? "обязательный атрибут — без значения группа кодов будет отклонена" : null;

        // Управляющие символы нельзя отдавать в API: значение отклоняется целиком.
        if (v.Any(char.IsControl))
            return "значение содержит непечатаемый символ — исправьте";

        // The preset list is enforced only when it is non-empty and shorter than presetCountLimit,
        // which defaults to 100. A list of 100 or more entries is not checked. Comparison ignores
        // case, so "чёрный" passes when the list has "Чёрный".
        if (presets.Count > 0 && presets.Count < presetCountLimit &&
            !presets.Any(p => string.Equals(p, v, StringComparison.OrdinalIgnoreCase)))
            return "значение не из списка предложенных — Честный знак отклонит всю группу, нужно выбрать предложенное";

        // Only one branch below applies, and "материал" is checked first. Every number followed by
        // % is summed, with a comma read as the decimal point. "Хлопок 80%, Эластан 20%" sums to
        // 100 and passes, while "80%, 20,5%" sums to 100.5 and fails. Text with no % passes if it
        // is at least three characters long.
        if (n.Contains("материал"))
        {
            var percents = System.Text.RegularExpressions.Regex
                .Matches(v, @"(\d+(?:[.,]\d+)?)\s*%")
                .Select(m => double.Parse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            if (percents.Count > 0)
            {
                var sum = percents.Sum();
                if (Math.Abs(sum - 100) > 0.01)
                    return $"процентное состояние не равно 100% (сейчас {sum:0.##}) — Честный знак отклонит состав";
            }
            else if (v.Length < 3)
            {
                return "состав не указан — обязательный атрибут, без состава группа получит ошибку";
            }
        }
        else if (n.Contains("артикул") || n.Contains("кодтнвэд"))
        {
            // The value must consist only of digits and have exactly 10 or 4 of them. A 10-digit
            // value fails when CurrentTnved is at least as long and does not start with it. A
            // 4-digit value fails whenever CurrentTnved has exactly 10 characters. With
            // CurrentTnved "6104430000", "6104430000" passes but "6104" and "0910110009" fail.
            // With an empty CurrentTnved, neither group comparison rejects.
            var digits = new string(v.Where(char.IsDigit).ToArray());
            if (digits.Length != v.Length || (digits.Length != 10 && digits.Length != 4))
                return "код должен быть 10 цифрами (например 0910110009). Код с 8885-й опечаткой: цифры перепутаны между собой — исправить может только системный администратор или менеджер и снова внести в Честный знак";
            // 4-значный код — это GTIN, а правильный код ТН ВЭД 10 цифр.
            // Если код текущей группы — 10 цифр, а введено 4, Честный знак
            // отклонит с: «артикул/код ТН ВЭД не соответствует группе».
            if ((CurrentTnved.Length >= digits.Length && !CurrentTnved.StartsWith(digits, StringComparison.Ordinal) && digits.Length == 10)
                || (CurrentTnved.Length == 10 && digits.Length == 4))
                return "артикул/код ТН ВЭД не совпадает с кодом группы — Честный знак отклонит группу";
        }
        else if (n.Contains("температур"))
        {
            // Only an optionally signed number is accepted, with a dot or comma decimal. "7" and
            // "-2,5" pass, while "7°" and "7 C" fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"^[+-]?\d+([.,]\d+)?$"))
                return "температура завёрнута свободным текстом — нужно только число в градусах Цельсия, например 7";
        }
        else if (n.Contains("объем") || n.Contains("объём") || n.Contains("вес") || n.Contains("масс") || n.Contains("диаметр") || n.Contains("проч"))
        {
            // Every name in this branch shares one check: the value must parse as a positive
            // number after commas become dots. "5,6" passes, while "0" and "5 л" fail.
            if (!double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0)
                return "объём содержит лишние символы — нужно только число в литрах, например 5.6";
        }
        else if (n.Contains("назначен") || n.Contains("применен"))
        {
            // These limits apply only to purpose or use names; composition is not validated here.
            if (v.Length > 30)
                return "назначение или применение должно быть краткой фразой для каждого вида товара";
            // A comma or semicolon marks a list of purposes, which is refused even when the text
            // is short.
            if (v.Contains(',') || v.Contains(';'))
                return "назначение или применение не должно содержать список видов без отдельного выбора";
        }

        // Null means the value passed every rule that applies to this name.
        return null;
    }

    // Подгоняет значение под то, как Честный знак его принимает. Значение из
    // предложенного списка берётся в его написании, цвет и сорт переводятся
    // в верхний регистр.
    public static string Clean(string attributeName, string value, IReadOnlyList<string> presets)
    {
        // Removes Unicode control, format, private-use and surrogate characters before trimming. A
        // null value becomes "".
        var v = System.Text.RegularExpressions.Regex.Replace(value ?? "", "[\\p{Cc}\\p{Cf}\\p{Co}\\p{Cs}]", "").Trim();
        if (v.Length == 0) return v;
        var n = Normalize(attributeName);

        // Unlike Check, this step applies no preset-count limit, so a case-insensitive match in
        // any preset list returns the preset's own spelling.
        if (presets.Count > 0)
        {
            var exact = presets.FirstOrDefault(p => string.Equals(p, v, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
        }

        // Colour and year names, except those mentioning "выпуск", are uppercased only when no
        // preset matched. For example, "чёрный" with no presets becomes "ЧЁРНЫЙ".
        if (n.Contains("цвет") || (n.Contains("год") && !n.Contains("выпуск")))
            return v.ToUpperInvariant();
        if (n.Contains("сорт"))
            return v.ToUpperInvariant();
        return v;
    }

    /// <summary>
    /// Every keyword test relies on this form: lowercase with ё replaced by е, and "" for null.
    /// </summary>
    private static string Normalize(string? s) => (s ?? "").ToLowerInvariant().Replace('ё', 'е');
}
