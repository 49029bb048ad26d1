/*
 * Decides which catalog card types a product group may use, checks a chosen type with its set
 * contents, and writes the type onto a feed entry. Choices builds the allowed list from group
 * names and the group's profile. Validate calls Choices, then checks the classification code, the
 * GTIN and the contents text, and returns the parsed items. Apply takes the type and those items
 * and sets the entry's flags, item list and group attribute. Apply does not repeat Validate's
 * checks, so Validate is expected to run first.
 */
using System.Globalization;

namespace ChestnyZnakCli;

internal static class CatalogCardType
{
    /// <summary>
    /// Column holds a column heading; the other constants are the card type values the methods
    /// compare.
    /// </summary>
    internal const string Column = "Тип карточки";
    internal const string Contents = "Вложения набора";
    internal const string Unit = "Единица товара";
    internal const string Kit = "Комплект";
    internal const string Set = "Набор";
    internal const string Technical = "Техническая карточка";
    internal const string Industrial = "Карточка ИМ";
    internal const string IndustrialSet = "Набор ИМ";
    /// <summary>The type of a row that names none: a unit of goods, which every group offers.</summary>
    internal const string Simple = Unit;

    /// <summary>
    /// For these three types Validate rejects any GTIN supplied with the row.
    /// </summary>
    internal static bool Assigned(string type) =>
        type is Technical or Industrial or IndustrialSet;

    /// <summary>
    /// Only these two types carry contents, so only they reach the contents parsing in Validate and
    /// the group attribute in Apply.
    /// </summary>
    internal static bool HasContents(string type) => type is Set or IndustrialSet;

    /// <summary>
    /// The list always starts with Unit, and other types follow in a fixed order when the group
    /// qualifies: bottled_water gets Unit, Kit, Set and Technical, plus Industrial if its profile
    /// says so.
    /// </summary>
    internal static List<string> Choices(string group)
    {
        var result = new List<string> { Unit };
        if (group == "bottled_water")
            result.Add(Kit);
        if (group is "bottled_water" or "underwear" or "childrens_linen" or "socks" or "men_shirts" or "women_shirts_blouses_tunics" or
            "demi_and_remi_season_outerwear" or "woollen_and_knitted_outerwear" or "fur_outerwear_and_accessories" or
            "down_outerwear" or "sportoutwear" or "motorcycle_outerwear" or "light_outerwear_for_children" or "hats_and_caps_for_outerwear" or "outerwear_accessories" or
            "scarves" or "shawls_and_neckerchiefs" or "multifilaments_for_weaving" or "outerwear_fabrics" or
            "curtains" or "textile_items" or "bath_robes" or "shawls" or "hats" or "headbands" or "summer_hats" or
            "natural_fur_goods" or "natural_fur_skins" or "belts" or "ties_and_bowties" or "gloves_and_mittens" or
            "jewellery" or "leather_and_footwear_galloons" or "flax_and_linen" or "portiers" or "towels" or "coffee_and_tea" or "juice" or "fruit_and_vegetable_preparations" or
            "homeopathy" or "dietary_supplements" or "herbal_medicines" or "toys" or "tobacco")
            result.Add(Set);
        if (group == "bottled_water" || NationalCatalogProductGroupProfile.For(group).IsClothingGroup)
            result.Add(Technical);
        if (NationalCatalogProductGroupProfile.For(group).IsIndustrialMarking)
            result.Add(Industrial);
        if (group is "toys" or "tobacco")
            result.Add(IndustrialSet);
        return result;
    }

    /// <summary>
    /// Returns null when the type takes no contents, or when a bottled_water set leaves them empty;
    /// otherwise it returns one item per contents part, or throws at the first rule that fails.
    /// </summary>
    internal static List<SetGtinItem>? Validate(string group, string type, string tnved, string gtin, string? contents)
    {
        if (!Choices(group).Contains(type))
            throw new InvalidOperationException("Тип карточки " + type + " не подходит выбранной товарной группе.");
        // Kit also needs a classification code whose first four characters are 2201 to 2205; a
        // code shorter than four characters is rejected.
        if (type == Kit && (tnved.Length < 4 ||
            tnved[..4] is not ("2201" or "2202" or "2203" or "2204" or "2205")))
            throw new InvalidOperationException("Комплект доступен только для бутилированной питьевой воды (ТНВЭД 2201-2205).");
        if (Assigned(type) && gtin.Length > 0)
            throw new InvalidOperationException("Карточка " + type + " назначается национальным каталогом: уберите GTIN.");
        if (!HasContents(type))
        {
            if (!string.IsNullOrWhiteSpace(contents))
                throw new InvalidOperationException("«Вложения набора» нужны только для наборов.");
            return null;
        }
        if (string.IsNullOrWhiteSpace(contents))
        {
            if (group == "bottled_water")
                return null;
            throw new InvalidOperationException("Для набора укажите «Вложения набора» в формате 1111*1;2222*1.");
        }
        var result = new List<SetGtinItem>();
        var seen = new HashSet<string>();
        // Parts are trimmed, so spaces around ; and * are allowed, but an empty part, such as one
        // left by a trailing ;, fails the two-field check.
        foreach (var part in contents.Split(';', StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('*', StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !pair[0].All(char.IsAsciiDigit) || !InputValidation.TryNormalizeGtin(pair[0], out var itemGtin) ||
                !int.TryParse(pair[1], out var quantity) || quantity <= 0)
                throw new InvalidOperationException("Вложения набора: GTIN*количество через «;»; GTIN 8/13/14 цифр, количество положительное целое.");
            // Padding to 14 digits lets shorter and longer forms of one GTIN compare equal, both
            // with the set's own GTIN and with earlier items.
            var item = pair[0].PadLeft(14, '0');
            if (item == gtin.PadLeft(14, '0') || !seen.Add(item))
                throw new InvalidOperationException("GTIN целиком внутри набора не должны повторяться, совпадать с GTIN набора или кодом сертификата.");
            // The 0216 test runs on the padded value and must agree with the type: every item of
            // an IndustrialSet needs the prefix and no item of another set may have it; a 13-digit
            // value starting 216 counts, because padding adds the leading zero.
            if (item.StartsWith("0216", StringComparison.Ordinal) != (type == IndustrialSet))
                throw new InvalidOperationException("Технический GTIN 0216 допустим только во вложениях карточки ИМ.");
            // The item keeps the GTIN as typed, not the padded form used for the checks.
            result.Add(new SetGtinItem { Gtin = pair[0], Quantity = quantity });
        }
        return result;
    }

    internal static NationalCatalogFeedEntry Apply(
        NationalCatalogFeedEntry entry,
        string group,
        string type,
        List<SetGtinItem>? items)
    {
        // An existing good keeps its card type.
        if (entry.GoodId != null) return entry;
        // IsKit and IsSet are set to true or false, while IsTechGtin and IsSim are set to true or
        // null.
        entry.IsKit = type == Kit;
        entry.IsSet = HasContents(type);
        entry.IsTechGtin = type == Technical ? true : null;
        entry.IsSim = type is Industrial or IndustrialSet ? true : null;
        entry.SetGtins = items;
        if (!HasContents(type))
            return entry;
        // For sets, any earlier 23768 attribute is removed before one holding the group's numeric
        // id is added, so repeated calls leave a single value; a group with no id throws after the
        // flags above are already set.
        entry.Attributes ??= [];
        entry.Attributes.RemoveAll(a => a.AttributeId == 23768);
        entry.Attributes.Add(new NationalCatalogFeedAttribute
        {
            AttributeId = 23768,
            Value = ProductGroups.ToId(group)?.ToString(CultureInfo.InvariantCulture) ??
                    throw new InvalidOperationException("Неизвестная товарная группа.")
        });
        return entry;
    }
}
