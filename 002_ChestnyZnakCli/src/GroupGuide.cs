using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

/// <summary>
/// <para xml:space="preserve">Эталонное заполнение атрибутов по группам ТНВЭД, извлечённое из эталонных карточек ТМ.</para>
///<para>
///(данные загружаются из englishmatch-guides.json)
/// </para>
/// </summary>
public static class GroupGuide
{
    /// <summary>The catalog's field type (attr_field_type) of a numeric attribute.</summary>
    public const string TypeNumber = "Число";

    /// <summary>
    /// One reference attribute as stored in the JSON, which uses one-letter keys. Service
    /// attributes are skipped by Find, AxisFor and the required list in Describe.
    /// </summary>
    public sealed class Attr
    {
        [JsonPropertyName("n")] public string Name { get; set; } = "";
        [JsonPropertyName("r")] public bool Required { get; set; }
        [JsonPropertyName("k")] public string Kind { get; set; } = "str";
        [JsonPropertyName("l")] public int MaxLength { get; set; }
        [JsonPropertyName("f")] public string Format { get; set; } = "";
        [JsonPropertyName("m")] public bool Multi { get; set; }
        [JsonPropertyName("h")] public string Hint { get; set; } = "";
        [JsonPropertyName("s")] public bool Service { get; set; }
    }

    /// <summary>
    /// A reference filling for one group. Attrs keeps the order of the reference card, and OrderOf
    /// relies on that order.
    /// </summary>
    public sealed class Template
    {
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("attrs")] public List<Attr> Attrs { get; set; } = new();
        /// <summary>
        /// Not read from JSON. Load fills it with the dictionary key, and Describe uses it for
        /// identity and as a fallback title.
        /// </summary>
        public string Id { get; set; } = "";
    }

    private sealed class Data
    {
        [JsonPropertyName("templates")] public Dictionary<string, Template> Templates { get; set; } = new();
        [JsonPropertyName("tnved")] public Dictionary<string, string[]> Tnved { get; set; } = new();
        [JsonPropertyName("prefix")] public Dictionary<string, string[]> Prefix { get; set; } = new();
    }

    /// <summary>
    /// The file is read once, on first use, and the result is shared by all callers for the process
    /// lifetime.
    /// </summary>
    private static readonly Lazy<Data> Loaded = new(Load);

    /// <summary>
    /// Any failure (missing file, bad JSON, I/O) yields empty data rather than an exception, so
    /// lookups simply return nothing.
    /// </summary>
    private static Data Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "GroupRules", "englishmatch-guides.json");
            if (!File.Exists(path)) return new Data();
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path, Encoding.UTF8)) ?? new Data();
            // Ids must be set here, since the JSON has no id field and Describe compares
            // alternatives by Id.
            foreach (var kv in data.Templates) kv.Value.Id = kv.Key;
            return data;
        }
        catch { return new Data(); }
    }

    /// <summary>Наиболее подходящее эталонное заполнение для группы.</summary>
    /// <param name="category">
    /// <para xml:space="preserve">Полный путь классификатора (как в карточке True API); у ТНВЭД с несколькими
    /// эталонными наименованиями выбирается то, что ближе по смыслу.</para>
    /// </param>
    public static Template? ForTnved(string? tnved, string? category = null)
    {
        var all = AllForTnved(tnved);
        if (all.Count == 0) return null;
        // With one candidate or no category text there is nothing to rank, so the first reference
        // wins.
        if (all.Count == 1 || string.IsNullOrWhiteSpace(category)) return all[0];
        // Words shorter than 4 letters are dropped so short prepositions don't add to the score.
        var words = Norm(category).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4).ToList();
        // The score counts category words contained in the normalized title. OrderByDescending is
        // stable, so ties keep the earlier template.
        var best = all.Select(t => (t, score: words.Count(w => Norm(t.Title).Contains(w))))
            .OrderByDescending(x => x.score).First();
        // If no word matched at all, fall back to the first template instead of an arbitrary
        // zero-score one.
        return best.score > 0 ? best.t : all[0];
    }

    /// <summary>Все эталонные заполнения для кода ТНВЭД: по точному коду, иначе — по самому длинному
    /// совпавшему префиксу.</summary>
    public static List<Template> AllForTnved(string? tnved)
    {
        // Only digits are kept, so "6403 99 930 0" becomes "6403999300". Any other length finds
        // nothing.
        var code = new string((tnved ?? "").Where(char.IsDigit).ToArray());
        var data = Loaded.Value;
        var list = new List<Template>();
        // Template refs missing from the templates dictionary are silently skipped.
        if (code.Length == 10 && data.Tnved.TryGetValue(code, out var refs))
            foreach (var r in refs)
                if (data.Templates.TryGetValue(r, out var t)) list.Add(t);
        // Prefixes are tried longest first, and only when the exact code gave no usable template.
        if (list.Count == 0 && code.Length == 10)
            foreach (var (prefix, prefRefs) in data.Prefix.Where(p => code.StartsWith(p.Key, StringComparison.Ordinal))
                         .OrderByDescending(p => p.Key.Length))
            {
                foreach (var r in prefRefs)
                    if (data.Templates.TryGetValue(r, out var t)) list.Add(t);
                // Stop at the longest prefix that produced at least one template. Shorter prefixes
                // are not merged in.
                if (list.Count > 0) break;
            }
        return list;
    }

    /// <summary>Сводка заполнения группы: перечень обязательных атрибутов; другие эталонные
    /// наименования этой же группы перечисляются отдельно.</summary>
    /// <param name="nkRequired">Если задан — обязательные атрибуты из перечня по постановлению;
    /// иначе — из эталонов.</param>
    public static string Describe(Template template, IReadOnlyList<Template>? alternatives = null,
        IReadOnlyList<string>? nkRequired = null)
    {
        // Обязательные атрибуты — из перечня по постановлению, если он задан; иначе — из эталонов.
        var required = nkRequired is { Count: > 0 }
            ? nkRequired.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : template.Attrs.Where(a => a.Required && !a.Service).Select(a => a.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Sentence case: "ОБУВЬ" becomes "Обувь". An empty title shows the Id instead.
        static string Title(Template t) => t.Title.Length == 0 ? t.Id
            : char.ToUpper(t.Title[0]) + t.Title[1..].ToLowerInvariant();

        var source = nkRequired is { Count: > 0 } ? "постановление 11.06.2025 № 808" : "эталонов ТМ";
        var s = $"{Title(template)} — перечень {source}: обязательных атрибутов {required.Count} (*): "
                + string.Join(", ", required) + ".";

        // The template itself is excluded by Id, so passing the full AllForTnved list as
        // alternatives is fine.
        var others = (alternatives ?? Array.Empty<Template>()).Where(t => t.Id != template.Id).ToList();
        if (others.Count > 0)
            s += " Название позиции в органе кода заполняется как у других наименований этого классификатора: "
                 + string.Join(", ", others.Select(Title)) + ".";

        return s;
    }

    /// <summary>
    /// <para xml:space="preserve">Проверка значения против формата эталонной карточки ТМ.
    /// Возвращает замечание (или null).</para>
    /// </summary>
    public static string? Check(Attr attr, string? value) => Check(attr, value, out _);

    /// <summary>Сверка атрибута с заполнением-эталоном ТМ по нормализованному названию (с синонимами
    /// из классификатора).</summary>
    public static Attr? Find(Template template, string attributeName)
    {
        // After Norm, "Дата производства/упаковки" becomes "дата производства упаковки". An empty
        // key matches nothing.
        var key = Norm(attributeName);
        if (key.Length == 0) return null;
        var attrs = template.Attrs.Where(a => !a.Service).ToList();
        // Matching order is exact name, then synonyms, then containment, then stem overlap. The
        // first step to find something wins.
        var exact = attrs.FirstOrDefault(a => Norm(a.Name) == key);
        if (exact != null) return exact;
        if (Synonyms.TryGetValue(key, out var variants))
        {
            foreach (var syn in variants)
            {
                var byVariant = attrs.FirstOrDefault(a => Norm(a.Name) == syn);
                if (byVariant != null) return byVariant;
            }
            // Форма множественного/единственного числа на конце («обычное наименование(я) продукта/
            // изделия», «...характеристика(и)») — проверяем вариант как префикс.
            foreach (var syn in variants.Where(s => s.Length >= 6))
            {
                var byPrefix = attrs.FirstOrDefault(a => Norm(a.Name).StartsWith(syn, StringComparison.Ordinal));
                if (byPrefix != null) return byPrefix;
            }
        }
        // Точное название, либо одно вложено в другое — только для длинных названий и лишь с разницей
        // длины до ~40%, чтобы не ловить чужие («дата производства» ⊂ «дата производства/упаковки»).
        var contained = attrs.FirstOrDefault(a =>
        {
            var name = Norm(a.Name);
            // Names under 6 characters never match by containment, to avoid hits on short words.
            if (name.Length < 6 || key.Length < 6) return false;
            if (!(name.Contains(key) || key.Contains(name))) return false;
            // The shorter name must be at least 60% of the longer one. A 6-character key inside a
            // 10-character name passes (6 ≥ 6), but inside an 11-character name it does not.
            return Math.Min(name.Length, key.Length) >= 0.6 * Math.Max(name.Length, key.Length);
        });
        if (contained != null) return contained;
        // Последний шаг — сверка по доле совпавших смысловых корней слов (не меньше половины).
        var keyStems = Stems(key);
        if (keyStems.Count == 0) return null;
        Attr? best = null; double bestScore = 0;
        foreach (var candidate in attrs)
        {
            var stems = Stems(Norm(candidate.Name));
            if (stems.Count == 0) continue;
            // This is the Jaccard overlap of stems. {дата, произ} against {дата, произ, упако}
            // gives 2/3 ≈ 0.67. On equal scores the earlier attribute is kept.
            double score = (double)keyStems.Intersect(stems).Count() / keyStems.Union(stems).Count();
            if (score > bestScore) { bestScore = score; best = candidate; }
        }
        // Below half overlap, no match is reported.
        return bestScore >= 0.5 ? best : null;
    }

    /// <summary>Атрибут, под которым в карточке хранится наименование позиции: первый обязательный
    /// атрибут, подходящий под один из шаблонов, с подписью для него; иначе null.</summary>
    public static AxisInfo? AxisFor(Template template)
    {
        // Patterns are tried in priority order. An earlier pattern wins even if a later one
        // matches an attribute that comes earlier in the card.
        foreach (var pattern in AxisPatterns)
        {
            var pick = template.Attrs.FirstOrDefault(a =>
            {
                if (a.Service || !a.Required) return false;
                var name = Norm(a.Name);
                // Exclusions drop look-alike attributes such as category or code fields that
                // happen to contain a matching phrase.
                return Regex.IsMatch(name, pattern) && !AxisExcluded.Any(name.Contains);
            });
            if (pick != null)
            {
                var name = Norm(pick.Name);
                var label = name.Contains("обычное наименование") ? "обычное наименование"
                    : name.Contains("коммерческое обозначение") ? "коммерческое обозначение"
                    : name.Contains("номенклатурный номер")
                      && (name.Contains("производител") || name.Contains("торговое наименование")) ? "Номенклатурный номер"
                    : name.Contains("номенклатурный номер") ? "Номенклатурный номер"
                    : name.Contains("марка") ? "марка"
                    : "торговое наименование";
                return new AxisInfo(pick, label);
            }
        }
        return null;
    }

    /// <summary>Позиция атрибута в эталонном заполнении; −1, если его там нет.</summary>
    public static int OrderOf(Template template, Attr attr) => template.Attrs.IndexOf(attr);

    /// <summary>Сверяет значение с форматом карточки. Значение, которое не является числом там, где
    /// нужно число, → blocking = true (отправлять нельзя); превышение длины — предупреждение.</summary>
    public static string? Check(Attr attr, string? value, out bool blocking)
    {
        blocking = false;
        var v = (value ?? "").Trim();
        // Empty or whitespace values are never flagged. Presence is checked elsewhere, not here.
        if (v.Length == 0) return null;
        // A comma decimal and spaced thousands are accepted, so "1 234,5" parses as 1234.5.
        // Multi-valued attributes skip the number check.
        if (attr.Kind == "num" && !attr.Multi && !double.TryParse(v.Replace(',', '.').Replace(" ", ""),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            blocking = true;
            return "не является числом — такая карточка в ЧЗ не пройдёт";
        }
        // Too long only gives a warning (blocking stays false). Length is counted after Trim, and
        // multi-valued attributes are not limited.
        if (attr.MaxLength > 0 && v.Length > attr.MaxLength && !attr.Multi)
        {
            return $"максимум {attr.MaxLength} сим. — такая карточка в ЧЗ не пройдёт, сейчас {v.Length}";
        }
        return null;
    }

    /// <summary>Синонимы наименований атрибутов: одно и то же в разных группах называется по-разному.</summary>
    private static readonly Dictionary<string, string[]> Synonyms = new()
    {
        ["производитель"] = new[] { "изготовитель" },
        ["ставка сбора в фонд капитального ремонта"] = new[] { "ставка взноса", "ставка отчислений" },
        ["вид продукции"] = new[] { "вид товара" },
        ["дата производства"] = new[] { "дата производства/упаковки", "дата упаковки", "дата розничной продажи",
                                        "дата розливания и упаковывания" },
        ["номенклатурный номер производителя"] = new[] { "номенклатурный номер заявителя" },
        ["страна производства/сбора улова водных биологических ресурсов"] =
            new[] { "страна размещения предприятия (включая площадку) по производству", "страна размещения предприятия (включая площадку) по переработке" },
        ["код группы подакцизного товара"] = new[] { "код группы подакцизного медицинского изделия (оборудования)" },
        ["код вида лекарственного препарата"] = new[] { "код вида медицинского изделия" },
        ["код модели"] = new[] { "модель/артикул производителя" },
        ["наименование модели"] = new[] { "модель/артикул производителя(по аналогии с id_model)" },
        ["обычное наименование продукции"] = new[] { "обычное наименование продукта", "обычное наименование изделия" },
        ["обычное наименование изделия"] = new[] { "обычные наименования изделий" },
    };

    /// <summary>
    /// These words are ignored by Stems. Most are also under 4 letters and would be dropped anyway.
    /// </summary>
    private static readonly HashSet<string> StopWords = new() { "и", "для", "из", "или", "как",
        "при", "на", "в", "с", "по", "его",
        "не", "кроме", "более", "всех", "этих", "если" };

    private static readonly string[] AxisPatterns = new[]
    {
        @"обычн(ые|ое) наименовани(е|я|й).*(продукц|издели|товар|продукт|медицинск)",
        @"обычное наименование",
        @"торгово техническ(ое|ого) наименовани",
        @"^коммерческое обозначение",
        @"коммерческое обозначение издел",
        @"фирменное наименование",
        @"фирменное обозначение",
        @"^серия$",
        @"^модель$",
        @"^бренд$",
        @"^зарегистрированная в установленном порядке торговая марка$",
    };

    /// <summary>
    /// These are substrings of normalized names, so partial stems like "категор" cover every word
    /// ending.
    /// </summary>
    private static readonly string[] AxisExcluded = new[] { "категор", "эквивалент",
        "штриход", "код в кит", "код из кит" };

    /// <summary>Смысловые корни слов для грубой сверки: значимые слова от 4 букв без стоп-слов,
    /// усечённые до 5 букв.</summary>
    private static HashSet<string> Stems(string normalized) => normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => w.Length >= 4 && !StopWords.Contains(w))
        .Select(w => w[..Math.Min(5, w.Length)]).ToHashSet();

    public sealed record AxisInfo(Attr Attribute, string Label);

    /// <summary>
    /// Lowercases text, maps ё to е, turns anything other than Latin, Cyrillic, digits and space
    /// into a space, then collapses runs of spaces. Null becomes "".
    /// </summary>
    private static string Norm(string s) => Regex.Replace(Regex.Replace(
        (s ?? "").ToLowerInvariant().Replace('ё', 'е'), @"[^a-zа-я0-9 ]", " "), @"\s+", " ").Trim();
}
