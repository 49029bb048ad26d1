using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

/// <summary>Расчёт срока годности из атрибутов карточки ГС1 и сборка отчётов по сроку годности.</summary>
public static class ShelfLife
{
	private static readonly string[] AttributeKeywords = ["годности", "реализации", "хранени", "употребления", "эксплуатации", "службы"];
	private static readonly string[] ExcludedWords = ["срок реализации", "срок службы", "срок хранения", "срок эксплуатации", "срок действия", "дата истечения", "истечение срока", "дата окончания", "продлен", "списка товаров"];

	/// <summary>Срок годности в месяцах или днях, либо <c>null</c>, если атрибутов срока нет.</summary>
	public static (int Quantity, string Unit)? FromCard(ProductCardInfo card)
	{
		var attributes = card.GoodAttrs ?? [];
		// When an attribute whose name mentions "дней" has a value containing "30", attributes
		// keyed on "реализации" are skipped below.
		bool prefer30DayMonth = (attributes.FirstOrDefault(a => (a.AttrName ?? "").Contains("дней", StringComparison.OrdinalIgnoreCase))?.AttrValue ?? "").Contains("30", StringComparison.OrdinalIgnoreCase);
		// The keyword order sets priority: the first keyword that yields a parsable value wins,
		// whatever the order of the attributes on the card.
		foreach (string keyword in AttributeKeywords)
		{
			if (keyword == "реализации" && prefer30DayMonth)
				continue;
			foreach (var attribute in attributes)
			{
				string name = (attribute.AttrName ?? "").Trim().ToLowerInvariant();
				// Names that carry a keyword but describe a different period (sale, storage,
				// service term and so on) are dropped through the exclusion list.
				if (name.Contains(keyword) && !ExcludedWords.Any(name.Contains))
				{
					var parsed = Parse(attribute.AttrValue, attribute.AttrValueType, name);
					if (parsed != null)
						return parsed;
				}
			}
		}
		return null;
	}

	/// <summary>Разбирает значение атрибута вроде «2 года», «18 месяцев», «1 год 6 месяцев», «240 дней», «40 суток», «90 ч.», «1 неделя».</summary>
	public static (int Quantity, string Unit)? Parse(string? value, string? valueType, string attributeName = "")
	{
		string text = (value ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');
		// Percentages and bracketed ranges are not durations, so they are rejected before any
		// numbers are matched.
		if (text.Length == 0 || text.Contains('%') || text.Contains('[') || text.Contains(']'))
			return null;
		var matches = Regex.Matches(text, @"(\d+(?:[.,]\d+)?)\s*([а-я]+)?");
		if (matches.Count == 0)
			return null;
		double totalDays = 0; int totalMonths = 0; bool anyDays = false;
		void AddMonths(double months)
		{
			// Whole months stay as calendar months. Fractional months, such as "1,5 года" = 18
			// months versus "0,5 месяца", are turned into days so the result remains an integer.
			if (Math.Abs(months - Math.Round(months)) < 1e-9)
				totalMonths += (int)Math.Round(months);
			else
			{
				totalDays += months * 30.4375;
				anyDays = true;
			}
		}
		foreach (Match match in matches)
		{
			// A zero, negative or unparsable quantity makes the whole value invalid rather than
			// just skipping that part.
			if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double quantity) || quantity <= 0)
				return null;
			string unit = UnitOf(match.Groups[2].Value) ?? "";
			// The unit from the attribute name or the value type is only consulted when the value
			// holds a single number; with several numbers each one must carry its own unit, or the
			// whole value is rejected.
			string unitFromName = matches.Count == 1 ? UnitFromName(attributeName) ?? "" : "";
			string unitFromType = matches.Count == 1 ? UnitOf(valueType) ?? "" : "";
			string effective = unit.Length > 0 ? unit : unitFromName.Length > 0 ? unitFromName : unitFromType;
			// A bare number read as years only through the value type, and lying between 11 and
			// 120, is taken as months, so "18" with type "год" becomes 18 months. A unit written
			// in the value or the attribute name is never overridden.
			if (effective == "год" && unit.Length == 0 && unitFromName.Length == 0 && quantity > 10 && quantity <= 120)
				effective = "месяц";
			switch (effective)
			{
				case "год": AddMonths(quantity * 12); break;
				case "месяц": AddMonths(quantity); break;
				case "неделя": totalDays += quantity * 7; anyDays = true; break;
				case "день": totalDays += quantity; anyDays = true; break;
				case "час": totalDays += quantity / 24.0; anyDays = true; break;
				default: return null;
			}
		}
		if (!anyDays)
			return totalMonths > 0 ? (totalMonths, "месяц") : null;
		// Months are mixed into a day total at 30.4375 days each, then rounded up; e.g. "1 год 10
		// дней" gives 10 + 12 × 30.4375 = 375.25, reported as 376 days. The 1e-9 keeps exact sums
		// from rounding up a whole extra day.
		int days = (int)Math.Ceiling(totalDays + totalMonths * 30.4375 - 1e-9);
		return days > 0 ? (days, "день") : null;
	}

	private static string? UnitOf(string? raw)
	{
		string text = (raw ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');
		if (text.Length == 0)
			return null;
		var units = Regex.Matches(text, @"[а-я.]+").Select(match => MeaningfulUnit(match.Value)).Where(unit => unit != null).Distinct(StringComparer.Ordinal).ToList();
		// A unit is returned only when the text names exactly one distinct unit; text that mixes
		// units, or has none, gives null.
		return units.Count == 1 ? units[0] : null;
	}

	private static string? UnitFromName(string name)
	{
		var match = Regex.Match(name.ToLowerInvariant(), @"[\(\[]([^)\]]+)[\)\]]\s*$");
		return match.Success ? UnitOf(match.Groups[1].Value) : null;
	}

	/// <summary>Нормализует словоформу единицы измерения срока годности; поддерживает сокращения «г», «м», «ч».</summary>
	internal static string? MeaningfulUnit(string token)
	{
		if (token.StartsWith("год") || token.StartsWith("лет") || token == "г")
			return "год";
		if (token.StartsWith("мес") || token.StartsWith("мсяц") || token.StartsWith("мца") || token == "м")
			return "месяц";
		if (token.StartsWith("нед"))
			return "неделя";
		if (token.StartsWith("сут") || token.StartsWith("дня") || token.StartsWith("дне") || token.StartsWith("ден"))
			return "день";
		if (token.StartsWith("час") || token.StartsWith("часа") || token == "ч")
			return "час";
		return null;
	}

	/// <summary>Текстовое описание срока годности, например «2 дн.», «1 мес.» или «3 г.».</summary>
	public static string Describe(ProductCardInfo card) =>
		FromCard(card) is (var quantity, var unit)
			? unit switch { "месяц" => $"{quantity} мес.", "год" => $"{quantity} г.", _ => $"{quantity} дн." }
			: "";

	/// <summary>Дата истечения срока годности от даты производства (календарный сдвиг).</summary>
	public static DateTime Add(DateTime production, int quantity, string unit) => unit switch
	{
		"месяц" => production.AddMonths(quantity),
		"год" => production.AddYears(quantity),
		_ => production.AddDays(quantity),
	};

	/// <summary>Группирует коды маркировки по дате истечения срока годности, дробит группы по лимиту КМ в заявке.</summary>
	/// <param name="codes">Коды маркировки.</param>
	/// <param name="gtinOf">Код товара (14 цифр) кода маркировки.</param>
	/// <param name="shelfByGtin">Срок годности по коду товара: количество + единица измерения.</param>
	/// <param name="productionDate">Дата производства (дата нанесения КМ).</param>
	/// <param name="maxCodesPerReport">Максимум кодов в одной группе (лимит ГИС МТ).</param>
	public static List<(DateTime? ExpiryDate, List<string> Codes)> GroupCodesByExpiration(IEnumerable<string> codes, Func<string, string> gtinOf, IReadOnlyDictionary<string, (int Quantity, string Unit)> shelfByGtin, DateTime productionDate, int maxCodesPerReport)
	{
		if (maxCodesPerReport < 1)
			throw new ArgumentOutOfRangeException(nameof(maxCodesPerReport));
		return [.. from code in codes
			group code by shelfByGtin.TryGetValue(gtinOf(code), out var shelf) ? Add(productionDate.Date, shelf.Quantity, shelf.Unit) : (DateTime?)null into byDate
			orderby byDate.Key
			from chunk in byDate.Chunk(maxCodesPerReport)
			select (byDate.Key, chunk.ToList())];
	}

	/// <summary>Человекочитаемый срок годности из указанного количества и единицы.</summary>
	public static string Format(int quantity, string unit) => unit switch { "месяц" => $"{quantity} мес.", "год" => $"{quantity} г.", _ => $"{quantity} дн." };

	/// <summary>Диагностический JSON «GTIN → срок годности + атрибуты срока» в %LocalAppData%.</summary>
	private static void WriteLog(List<ProductCardInfo> cards, Dictionary<string, (int Quantity, string Unit)> result)
	{
		try
		{
			var log = cards.Select(card => new
			{
				card.Gtin,
				shelfLife = card.Gtin != null && result.TryGetValue(card.Gtin.PadLeft(14, '0'), out var shelf) ? Format(shelf.Quantity, shelf.Unit) : null,
				attrs = (card.GoodAttrs ?? []).Where(a => (a.AttrName ?? "").Contains("годности", StringComparison.OrdinalIgnoreCase))
					.Select(a => new { a.AttrName, a.AttrValue, a.AttrValueType }),
			});
			// Each call overwrites the same file, so the log only ever describes the most recent
			// load.
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "МаркАссист", "logs");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "shelf-life-log.json"), System.Text.Json.JsonSerializer.Serialize(log, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
		}
		catch { /* диагностический лог не должен ломать открытие заказа */ }
	}

	/// <summary>Подтягивает из НСП срок годности по каждому коду товара; недостающие коды дотягивает повторным запросом.</summary>
	/// <exception cref="InvalidOperationException">Срок годности не найден ни в основном каталоге, ни в глубоком поиске.</exception>
	public static async Task<Dictionary<string, (int Quantity, string Unit)>> LoadAsync(NationalCatalogClient client, IEnumerable<string> gtins)
	{
		// Only 14-character product codes are queried; any others are left out silently and are
		// not reported as missing.
		var probed = gtins.Where(g => g.Length == 14).Distinct(StringComparer.Ordinal).ToList();
		var result = await LoadKnownAsync(client, probed);
		var missing = probed.Where(g => !result.ContainsKey(g)).ToList();
		if (missing.Count > 0)
			throw new InvalidOperationException("Срок годности не найден ни в основном каталоге, ни в глубоком поиске для кодов товара: " + string.Join(", ", missing.Take(5)) + ". Проверьте подключение к серверу НСП.");
		return result;
	}

	/// <summary>Как <see cref="LoadAsync"/>, но коды без срока годности не считаются ошибкой — они просто не попадают в результат.</summary>
	public static async Task<Dictionary<string, (int Quantity, string Unit)>> LoadKnownAsync(NationalCatalogClient client, IEnumerable<string> gtins)
	{
		var probed = gtins.Where(g => g.Length == 14).Distinct(StringComparer.Ordinal).ToList();
		var cards = probed.Count == 0 ? [] : await client.GetProductInfoAsync(probed);
		// Catalogue product codes may come back without leading zeros, so they are padded to 14
		// digits before comparing.
		var missing = probed.Where(g => !cards.Any(c => (c.Gtin ?? "").PadLeft(14, '0') == g)).ToList();
		if (missing.Count > 0)
			cards.AddRange(await client.GetProductInfoAsync(missing, deepSearch: false));
		var result = new Dictionary<string, (int Quantity, string Unit)>(StringComparer.Ordinal);
		foreach (var c in cards)
			if (!string.IsNullOrWhiteSpace(c.Gtin) && FromCard(c) is { } s)
				result[c.Gtin!.PadLeft(14, '0')] = s;
		WriteLog(cards, result);
		return result;
	}
}
