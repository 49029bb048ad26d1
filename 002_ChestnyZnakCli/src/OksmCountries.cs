/*
 * Holds the reference list of countries of origin as code and name records, and turns free-form
 * cell text into a three-digit code. The list is built once, sorted by name, and exposed through
 * All. ToCode tries its matches in a fixed order: the Display label, then digits-only input as a
 * code, then the name with 'ё' folded to 'е', then a small alias table for abbreviations and long
 * official spellings. Each step returns on its first hit, and null means nothing matched.
 */
namespace ChestnyZnakCli;

/// <summary>
/// Страна по Общероссийскому классификатору стран мира (ОКСМ) — код страны происхождения товара.
/// </summary>
/// <param name="Code">Трёхзначный цифровой код ОКСМ, например "156".</param>
/// <param name="Name">Краткое наименование страны.</param>
public sealed record OksmCountry(string Code, string Name)
{
    /// <summary>Подпись для списка выбора и для записи в ячейку.</summary>
    public string Display => Name + " (" + Code + ")";

    /// <summary>
    /// Formatting a country with ToString yields the same label as Display, for example "Китай
    /// (156)". ToCode recognises that exact text in its first step, so a label written into a cell
    /// converts straight back to its code.
    /// </summary>
    public override string ToString() => Display;
}

public static class Oksm
{
    /// <summary>
    /// Filled by Build when the class is first used. Build does not read Aliases, so the textual
    /// order of the two static initialisers does not matter. Every lookup in ToCode scans this list
    /// linearly.
    /// </summary>
    public static readonly IReadOnlyList<OksmCountry> All = Build();

    /// <summary>
    /// Запасные написания стран, которых нет в справочнике ОКСМ, — сокращения и устойчивые разговорные формы.
    /// Остальное распознаётся по справочнику.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["ЮАР"] = "710",
            ["ОАЭ"] = "784",
            ["США"] = "840",
            ["США (США)"] = "840",
            ["ВЕЛИКОБРИТАНИЯ"] = "826",
            ["ВЕЛИКОБРИТАНИЯ И СЕВЕРНАЯ ИРЛАНДИЯ"] = "826",
            ["ЛАОСССКАЯ НАРОДНО-ДЕМОКРАТИЧЕСКАЯ РЕСПУБЛИКА"] = "418",
            ["БРИТАНСКИЕ ТЕРРИТОРИИ В ИНДИЙСКОМ ОКЕАНЕ"] = "086",
            ["ЮГО-ВОСТОЧНЫЕ АРХИПЕЛАГИ"] = "913",
            ["ЦЕНТРАЛЬНО-АФРИКАНСКАЯ РЕСПУБЛИКА"] = "140",
        };

    /// <summary>
    /// The array below is not in code or name order. Only the final sort decides the order callers
    /// see, so new entries can be appended anywhere.
    /// </summary>
    private static IReadOnlyList<OksmCountry> Build()
    {
        // Codes are three-character strings with leading zeros kept, such as "004" or "086". The
        // numeric branch of ToCode pads short input to that form and compares by plain string
        // equality, so an entry written as "4" would never match.
        var list = new OksmCountry[]
        {
            new OksmCountry("004", "Афганистан"),
            new OksmCountry("008", "Албания"),
            new OksmCountry("081", "Барбадос"),
            new OksmCountry("086", "Британская территория в Индийском океане"),
            new OksmCountry("090", "Соломоновы Острова"),
            new OksmCountry("092", "Виргинские Острова, Британские"),
            new OksmCountry("096", "Бруней"),
            new OksmCountry("100", "Болгария"),
            new OksmCountry("104", "Мьянма"),
            new OksmCountry("108", "Бурунди"),
            new OksmCountry("112", "Беларусь"),
            new OksmCountry("116", "Камбоджа"),
            new OksmCountry("120", "Камерун"),
            new OksmCountry("124", "Канада"),
            new OksmCountry("136", "Острова Кайман"),
            new OksmCountry("140", "Центральноафриканская Республика"),
            new OksmCountry("144", "Шри-Ланка"),
            new OksmCountry("152", "Чили"),
            new OksmCountry("156", "Китай"),
            new OksmCountry("166", "Кокосовые (Килинг) острова"),
            new OksmCountry("170", "Колумбия"),
            new OksmCountry("174", "Коморы"),
            new OksmCountry("175", "Майотта"),
            new OksmCountry("178", "Конго"),
            new OksmCountry("180", "Конго, Демократическая Республика"),
            new OksmCountry("188", "Коста-Рика"),
            new OksmCountry("191", "Хорватия"),
            new OksmCountry("192", "Куба"),
            new OksmCountry("196", "Кипр"),
            new OksmCountry("203", "Чехия"),
            new OksmCountry("204", "Бенин"),
            new OksmCountry("208", "Дания"),
            new OksmCountry("212", "Доминика"),
            new OksmCountry("214", "Доминиканская Республика"),
            new OksmCountry("218", "Эквадор"),
            new OksmCountry("222", "Сальвадор"),
            new OksmCountry("226", "Экваториальная Гвинея"),
            new OksmCountry("231", "Эфиопия"),
            new OksmCountry("233", "Эстония"),
            new OksmCountry("234", "Фарерские острова"),
            new OksmCountry("238", "Фолклендские (Мальвинские) острова"),
            new OksmCountry("242", "Фиджи"),
            new OksmCountry("248", "Аландские острова"),
            new OksmCountry("258", "Французская Полинезия"),
            new OksmCountry("260", "Французские Южные Территории"),
            new OksmCountry("262", "Джибути"),
            new OksmCountry("266", "Габон"),
            new OksmCountry("268", "Грузия"),
            new OksmCountry("270", "Гамбия"),
            new OksmCountry("275", "Государство Палестина"),
            new OksmCountry("276", "Германия"),
            new OksmCountry("288", "Гана"),
            new OksmCountry("292", "Гибралтар"),
            new OksmCountry("296", "Кирибати"),
            new OksmCountry("300", "Греция"),
            new OksmCountry("304", "Гренландия"),
            new OksmCountry("308", "Гренада"),
            new OksmCountry("316", "Гуам"),
            new OksmCountry("320", "Гватемала"),
            new OksmCountry("328", "Гайана"),
            new OksmCountry("344", "Гонконг"),
            new OksmCountry("348", "Венгрия"),
            new OksmCountry("352", "Исландия"),
            new OksmCountry("356", "Индия"),
            new OksmCountry("360", "Индонезия"),
            new OksmCountry("364", "Иран"),
            new OksmCountry("368", "Ирак"),
            new OksmCountry("372", "Ирландия"),
            new OksmCountry("376", "Израиль"),
            new OksmCountry("380", "Италия"),
            new OksmCountry("384", "Кот д’Ивуар"),
            new OksmCountry("388", "Ямайка"),
            new OksmCountry("392", "Япония"),
            new OksmCountry("398", "Казахстан"),
            new OksmCountry("400", "Иордания"),
            new OksmCountry("404", "Кения"),
            new OksmCountry("408", "Северная Корея"),
            new OksmCountry("410", "Корея, Республика"),
            new OksmCountry("414", "Кувейт"),
            new OksmCountry("417", "Киргизия"),
            new OksmCountry("418", "Лаос"),
            new OksmCountry("422", "Ливан"),
            new OksmCountry("426", "Лесото"),
            new OksmCountry("428", "Латвия"),
            new OksmCountry("430", "Либерия"),
            new OksmCountry("434", "Ливия"),
            new OksmCountry("440", "Литва"),
            new OksmCountry("442", "Люксембург"),
            new OksmCountry("446", "Макао"),
            new OksmCountry("450", "Мадагаскар"),
            new OksmCountry("454", "Малави"),
            new OksmCountry("458", "Малайзия"),
            new OksmCountry("462", "Мальдивы"),
            new OksmCountry("466", "Мали"),
            new OksmCountry("470", "Мальта"),
            new OksmCountry("478", "Мавритания"),
            new OksmCountry("480", "Маврикий"),
            new OksmCountry("484", "Мексика"),
            new OksmCountry("492", "Монако"),
            new OksmCountry("496", "Монголия"),
            new OksmCountry("498", "Молдова, Республика"),
            new OksmCountry("499", "Черногория"),
            new OksmCountry("500", "Монтсеррат"),
            new OksmCountry("504", "Марокко"),
            new OksmCountry("508", "Мозамбик"),
            new OksmCountry("512", "Оман"),
            new OksmCountry("516", "Намибия"),
            new OksmCountry("520", "Науру"),
            new OksmCountry("524", "Непал"),
            new OksmCountry("528", "Нидерланды"),
            new OksmCountry("531", "Кюрасао"),
            new OksmCountry("533", "Аруба"),
            new OksmCountry("540", "Новая Каледония"),
            new OksmCountry("548", "Вануату"),
            new OksmCountry("554", "Новая Зеландия"),
            new OksmCountry("558", "Никарагуа"),
            new OksmCountry("562", "Нигер"),
            new OksmCountry("566", "Нигерия"),
            new OksmCountry("570", "Ниуэ"),
            new OksmCountry("578", "Норвегия"),
            new OksmCountry("579", "Свальбард и Ян-Майен"),
            new OksmCountry("583", "Микронезия, Федеративные Штаты"),
            new OksmCountry("584", "Маршалловы Острова"),
            new OksmCountry("585", "Палау"),
            new OksmCountry("586", "Пакистан"),
            new OksmCountry("591", "Панама"),
            new OksmCountry("598", "Папуа — Новая Гвинея"),
            new OksmCountry("600", "Парагвай"),
            new OksmCountry("604", "Перу"),
            new OksmCountry("608", "Филиппины"),
            new OksmCountry("612", "Острова Питкэрн"),
            new OksmCountry("616", "Польша"),
            new OksmCountry("620", "Португалия"),
            new OksmCountry("624", "Гвинея-Бисау"),
            new OksmCountry("626", "Восточный Тимор"),
            new OksmCountry("630", "Пуэрто-Рико"),
            new OksmCountry("634", "Катар"),
            new OksmCountry("642", "Румыния"),
            new OksmCountry("643", "Россия"),
            new OksmCountry("646", "Руанда"),
            new OksmCountry("652", "Сен-Бартелеми"),
            new OksmCountry("659", "Сент-Китс и Невис"),
            new OksmCountry("662", "Сент-Люсия"),
            new OksmCountry("663", "Сен-Мартен (Сен-Мартен)"),
            new OksmCountry("666", "Сен-Пьер и Микелон"),
            new OksmCountry("670", "Сент-Винсент и Гренадины"),
            new OksmCountry("674", "Сан-Марино"),
            new OksmCountry("678", "Сан-Томе и Принсипи"),
            new OksmCountry("682", "Саудовская Аравия"),
            new OksmCountry("686", "Сенегал"),
            new OksmCountry("688", "Сербия"),
            new OksmCountry("690", "Сейшельские Острова"),
            new OksmCountry("694", "Сьерра-Леоне"),
            new OksmCountry("702", "Сингапур"),
            new OksmCountry("703", "Словакия"),
            new OksmCountry("704", "Вьетнам"),
            new OksmCountry("705", "Словения"),
            new OksmCountry("706", "Сомали"),
            new OksmCountry("710", "Южно-Африканская Республика"),
            new OksmCountry("716", "Зимбабве"),
            new OksmCountry("724", "Испания"),
            new OksmCountry("728", "Южный Судан"),
            new OksmCountry("729", "Судан"),
            new OksmCountry("732", "Западная Сахара"),
            new OksmCountry("740", "Суринам"),
            new OksmCountry("748", "Эswатини"),
            new OksmCountry("752", "Швеция"),
            new OksmCountry("756", "Швейцария"),
            new OksmCountry("760", "Сирия"),
            new OksmCountry("762", "Таджикистан"),
            new OksmCountry("764", "Таиланд"),
            new OksmCountry("768", "Того"),
            new OksmCountry("772", "Токелау"),
            new OksmCountry("776", "Тонга"),
            new OksmCountry("780", "Тринидад и Тобаго"),
            new OksmCountry("784", "Объединенные Арабские Эмираты"),
            new OksmCountry("788", "Тунис"),
            new OksmCountry("792", "Турция"),
            new OksmCountry("795", "Туркмения"),
            new OksmCountry("798", "Тувалу"),
            new OksmCountry("800", "Уганда"),
            new OksmCountry("804", "Украина"),
            new OksmCountry("807", "Северная Македония"),
            new OksmCountry("818", "Египет"),
            new OksmCountry("826", "Соединенное Королевство Великобритании и Северной Ирландии"),
            new OksmCountry("834", "Танзания"),
            new OksmCountry("840", "Соединенные Штаты Америки"),
            new OksmCountry("850", "Виргинские острова, США"),
            new OksmCountry("854", "Буркина-Фасо"),
            new OksmCountry("858", "Уругвай"),
            new OksmCountry("860", "Узбекистан"),
            new OksmCountry("862", "Венесуэла"),
            new OksmCountry("876", "Уоллис и Футуна"),
            new OksmCountry("882", "Самоа"),
            new OksmCountry("887", "Йемен"),
            new OksmCountry("894", "Замбия"),
            new OksmCountry("580", "Северные Мариинские Острова"),
            new OksmCountry("071", "Андорра"),
            new OksmCountry("010", "Аргентина"),
            new OksmCountry("024", "Ангола"),
            new OksmCountry("028", "Антигуа и Барбуда"),
            new OksmCountry("034", "Ан гуилья"),
            new OksmCountry("044", "Багама"),
            new OksmCountry("048", "Бахрейн"),
            new OksmCountry("050", "Бангладеш"),
            new OksmCountry("051", "Армения"),
            new OksmCountry("084", "Белиз"),
            new OksmCountry("060", "Бермудские острова"),
            new OksmCountry("064", "Бутан"),
            new OksmCountry("068", "Боливия (Многонациональное государство)"),
            new OksmCountry("070", "Босния и Герцеговина"),
            new OksmCountry("072", "Ботсвана"),
            new OksmCountry("076", "Бразилия"),
            new OksmCountry("132", "Кабо-Верде"),
            new OksmCountry("148", "Чад"),
            new OksmCountry("184", "Острова Кука"),
            new OksmCountry("232", "Эритрея"),
            new OksmCountry("246", "Финляндия"),
            new OksmCountry("250", "Франция"),
            new OksmCountry("831", "Гернси (Гернси)"),
            new OksmCountry("312", "Гваделупа"),
            new OksmCountry("324", "Гвинея"),
            new OksmCountry("332", "Гаити"),
            new OksmCountry("334", "Остров Херд и острова Макдональд"),
            new OksmCountry("336", "Ватикан"),
            new OksmCountry("340", "Гондурас"),
            new OksmCountry("833", "Остров Мэн"),
            new OksmCountry("832", "Джерси"),
            new OksmCountry("438", "Лихтенштейн"),
            new OksmCountry("474", "Мартиника"),
            new OksmCountry("530", "Нидерландские острова"),
            new OksmCountry("574", "Остров Норфолк"),
            new OksmCountry("638", "Реюньон"),
            new OksmCountry("654", "Остров Святой Елены"),
            new OksmCountry("534", "Синт-Мартен (голландская часть)"),
            new OksmCountry("239", "Южная Джорджия и Южные Сандвичевы острова"),
            new OksmCountry("744", "Шпицберген и Ян-Майен"),
            new OksmCountry("158", "Тайвань (китайская провинция)"),
            new OksmCountry("796", "Теркс и Кайкос"),
        };
        // The sort uses the current culture's string comparison, so the order of All depends on
        // the culture active when the class is first touched. ToList materialises the result once,
        // so enumerating All never re-runs the sort.
        return list.OrderBy(c => c.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Код по значению ячейки: подписи из списка выбора, коду из справочника, наименованию или
    /// распространённому написанию («США», «ЮАР»).
    /// </summary>
    public static string? ToCode(string value)
    {
        // value must be non-null because Trim is called on it directly. Surrounding spaces are
        // removed before every comparison below, so " Китай " behaves like "Китай".
        var text = value.Trim();
        // Empty or whitespace-only input returns null before any list scan.
        if (text.Length == 0)
            return null;
        // Comparison is ordinal and case-insensitive, so "китай (156)" still finds the Китай entry
        // and yields "156". Text without the bracketed code falls through to the later steps.
        var byDisplay = All.FirstOrDefault(c =>
            string.Equals(c.Display, text, StringComparison.OrdinalIgnoreCase));
        // A Display hit wins over everything else, including a name that happens to be identical
        // to some other entry's label.
        if (byDisplay is not null)
            return byDisplay.Code;
        // Digits-only text never reaches the name or alias lookups. Up to three digits are
        // left-padded with zeros and accepted only if that code exists: "4" becomes "004"
        // (Афганистан), and "840" stays "840". "999" is not in the list and "0840" has four
        // digits, so both return null. Text that mixes digits and letters skips this branch.
        if (text.All(char.IsAsciiDigit))
            return text.Length <= 3 && All.Any(c => c.Code == text.PadLeft(3, '0'))
                ? text.PadLeft(3, '0')
                : null;
        // наименования сравниваются с заменой ё на е
        var norm = text.Replace('ё', 'е');
        // The fold is applied to both sides, so "Объединённые Арабские Эмираты" matches
        // "Объединенные Арабские Эмираты" and returns "784". Only lowercase 'ё' is replaced, and
        // the case-insensitive comparison then handles differences in letter case.
        var byName = All.FirstOrDefault(c =>
            string.Equals(c.Name.Replace('ё', 'е'), norm, StringComparison.OrdinalIgnoreCase));
        // If two entries shared a name, the first one in sorted order would win, because
        // FirstOrDefault stops at the earliest match.
        if (byName is not null)
            return byName.Code;
        // The alias table is keyed case-insensitively and looked up with the already trimmed and
        // folded text. So "сша" and "США" both give "840", and "юар" gives "710". Alias codes are
        // returned as stored, without a check against All.
        return Aliases.TryGetValue(norm, out var code) ? code : null;
    }
}
