/*
 * Loads an incoming EAEU goods-introduction card, matches scanned codes against its goods tree,
 * and builds the acceptance request body from it. The card is metadata JSON that carries a further
 * JSON object as text in its content field. The constructor checks the metadata, the recipient INN
 * and the required fields, then walks the goods with the recursive AddPackage, which fills the
 * flat Rows list, the parent/child links and the code index together. Scan and ResetScans change
 * only the Scanned flags, Unexpected and Duplicates. Build reads those flags, and Node and
 * AddUnitDetails validate each row's fields group by group while emitting JSON. Row properties
 * have public setters, so field validation happens only in Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

public sealed class EaeuAcceptance
{
    /// <summary>
    /// One card entry: a unit, a bundle or a set. Parent and Children form the tree, and Source
    /// keeps the card's own JSON object so AddUnitDetails can cross-check edited values against it.
    /// </summary>
    public sealed class Row
    {
        public Row Parent { get; init; }
        public string Kind { get; init; } = PpKind.Unit;
        /// <summary>
        /// Bundles and sets are written under the parentGoods key with their children nested under
        /// goods; every other kind is written as a unit.
        /// </summary>
        public bool IsPackage => Kind == PpKind.Bundle || Kind == PpKind.Set;
        public string ParentCode => Parent?.Code ?? "";
        public string Position
        {
            get
            {
                // The indent is three spaces per level, so a row at depth 2 gets six spaces before
                // its label.
                var indent = new string(' ', Depth * 3);
                var label = Kind switch { PpKind.Bundle => "ПАЧКА", PpKind.Set => "НАБОР", _ => "ед." };
                return indent + label;
            }
        }
        /// <summary>
        /// Computed by walking up the parents on every call: a top-level row is 0 and its children
        /// are 1. AddPackage refuses to add children to a parent of depth 5 or more, so depths run
        /// from 0 to 5.
        /// </summary>
        public int Depth => Parent is null ? 0 : Parent.Depth + 1;
        public List<Row> Children { get; } = [];
        public string Code { get; set; } = "";
        public string Tnved { get; set; } = "";
        public string Production { get; set; } = "";
        public string Expiration { get; set; } = "";
        public string Batch { get; set; } = "";
        public string Lot { get; set; } = "";
        public string FactorySerial { get; set; } = "";
        public string Veterinary { get; set; } = "";
        public string Plant { get; set; } = "";
        public string Weight { get; set; } = "";
        public string Alcohol { get; set; } = "";
        public string Excise { get; set; } = "";
        public string Okpd { get; set; } = "";
        public string DeviceSerials { get; set; } = "";
        public string Imei { get; set; } = "";
        internal JsonObject Source { get; set; } = [];
        /// <summary>
        /// AddPackage replaces this default only when the card supplies a permit documentNumber.
        /// </summary>
        public string PermitType { get; set; } = EaeuPermitType.Preliminary;
        public string PermitNumber { get; set; } = "";
        public string PermitDate { get; set; } = "";
        public bool VeterinaryControl { get; set; }
        public bool ControlledRawMaterial { get; set; }
        public bool VariableWeight { get; set; }
        public bool Warranty { get; set; }
        public bool ShortLife { get; set; }
        public bool HasShelfLife { get; set; }
        public bool ForeignCard { get; set; }
        public bool PermitAlreadyProvided { get; set; }
        public bool Scanned { get; set; }
        /// <summary>
        /// Scan marks a package's whole subtree, so nested rows read as found inside their package
        /// once the package is scanned.
        /// </summary>
        public string Match => Scanned ? Parent is null ? "найден" : "найден в составе" : "—";
        public string ApiStatus { get; set; } = EaeuStatus.Waiting;
    }

    /// <summary>
    /// Every date written to the output is reformatted with this pattern, whatever form it was
    /// parsed from.
    /// </summary>
    private const string Iso = "yyyy-MM-dd";
    /// <summary>
    /// True when the card's introduceType is LpIntroduceGoods. It narrows the allowed groups and
    /// turns on the comparisons of dates, lot and weight against the Source values.
    /// </summary>
    private readonly bool _recognition;
    /// <summary>
    /// Indexes every row at every level by its normalized code; AddPackage rejects a second row
    /// with the same key.
    /// </summary>
    private readonly Dictionary<string, Row> _byCode = new(StringComparer.Ordinal);

    public static readonly string[] SourceTypes = [TrueApiDocument.LpIntroduceGoods, TrueApiDocument.LpIntroduceGoodsCsv];
    /// <summary>
    /// True only for the Accepted and Rejected statuses; the constructor requires this of the
    /// card's documentStatus.
    /// </summary>
    public static bool Waiting(string status) => status is EaeuStatus.Accepted or EaeuStatus.Rejected;
    /// <summary>
    /// Card codes, scanned codes and provided codes all pass through this, so they compare in one
    /// form. The value is trimmed; if it then begins with "01" or "00", its first three characters
    /// are dropped. AI parentheses are stripped and the result goes through EaeuExport.Id.
    /// </summary>
    public static string Id(string value)
    {
        var id = value.Trim();
        if (id.StartsWith("01", StringComparison.Ordinal)
            || id.StartsWith("00", StringComparison.Ordinal))
            id = id[3..];
        return EaeuExport.Id(CodeTextNormalizer.StripAiParentheses(id));
    }
    public static bool CanSubmit(string group) => ProductGroupRules.IsDocumentAvailable(EaeuExport.DocumentType, group);
    public string DocumentId { get; }
    public string Group { get; }
    public JsonObject Body { get; }
    public List<Row> Rows { get; } = [];
    public int Duplicates { get; private set; }
    /// <summary>
    /// Holds scanned codes that have no row. Any entry makes Build throw until ResetScans clears
    /// it.
    /// </summary>
    public HashSet<string> Unexpected { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts rows at every level, so scanning a bundle with ten units raises this by eleven.
    /// </summary>
    public int Scanned => Rows.Count(r => r.Scanned);
    /// <summary>
    /// Cleared at the start of each Scan. It is then set to the top-level ancestor when a nested
    /// code is scanned, or to the row itself when a top-level package is scanned.
    /// </summary>
    public Row LastPackage { get; private set; }

    /// <summary>
    /// Accepts either a bare object or an array holding exactly one object; any other shape throws.
    /// </summary>
    public static JsonObject Metadata(string raw)
    {
        var node = JsonNode.Parse(raw);
        if (node is JsonArray array)
        {
            if (array.Count != 1) throw new InvalidOperationException("LP_INTRODUCE_GOODS_LIST должен содержать ровно один объект метаданных.");
            node = array[0];
        }
        return node as JsonObject ?? throw new InvalidOperationException("Некорректная карточка документа ЕАЭС.");
    }
    /// <summary>
    /// Missing keys and JSON nulls both yield "", so callers test Length instead of null.
    /// Non-string values come back as their JSON text.
    /// </summary>
    public static string Text(JsonObject node, string key) => node[key]?.ToString() ?? "";
    public EaeuAcceptance(TrueApiDocument document, string raw, string group, string recipient, IEnumerable<string> exactCodes)
    {
        DocumentId = document.Number ?? "";
        Group = group;
        var metadata = Metadata(raw);
        // The document number must parse as a GUID and equal the metadata's documentId.
        if (!Guid.TryParse(DocumentId, out var parsedDocumentId) || Text(metadata, "documentId") != DocumentId)
            throw new InvalidOperationException("Идентификаторы карточки и документа не совпадают.");
        var type = Text(metadata, "introduceType");
        _recognition = type == TrueApiDocument.LpIntroduceGoods;
        // Recognition cards are accepted only for the listed groups, while Pharma, conversely,
        // must arrive as a recognition card.
        if (_recognition && Group is not (ProductGroup.Lp or ProductGroup.Conserve or ProductGroup.Milk or ProductGroup.Pharma or ProductGroup.VegetableOil or ProductGroup.Grocery or ProductGroup.Petfood or ProductGroup.Seafood or ProductGroup.Gadgets or ProductGroup.Autofluids or ProductGroup.Softdrinks or ProductGroup.Shoes or ProductGroup.Water or ProductGroup.Titan))
            throw new InvalidOperationException("Распознавательная decision доступна только товарам, сведения о которых можно ввести исключительно этим способом.");
        if (!_recognition && Group == ProductGroup.Pharma)
            throw new InvalidOperationException("Товар этой товарной группы допускается только для ввода распознавательными средствами и способом «Нанесенные коды маркировки».");
        // The card type must be one of SourceTypes and equal the document's own Type, and the
        // status must pass Waiting.
        if (!SourceTypes.Contains(type) || type != document.Type || !Waiting(Text(metadata, "documentStatus")))
            throw new InvalidOperationException("Документ не является действующим входящим запросом на ввод в оборот ЕАЭС.");
        Body = JsonNode.Parse(Text(metadata, "content")) as JsonObject ?? throw new InvalidOperationException("Документ ЕАЭС не содержит JSON-содержимое.");
        if (!InputValidation.InnsEqual(Text(Body, "InnRus"), recipient))
            throw new InvalidOperationException("ИНН получателя карточки отличается от ИНН участника.");
        // These four values are copied unchanged into the Build output, so a blank one is rejected
        // here.
        foreach (var field in new[] { "SellerPhone", "SellerEmail", "ShipDate", "DocName" })
        {
            if (string.IsNullOrWhiteSpace(Text(Body, field))) throw new InvalidOperationException($"В карточке отсутствует обязательное поле {field}");
        }
        if (Body["goods"] is not JsonArray packages || packages.Count == 0) throw new InvalidOperationException("В документе ЕАЭС нет пачек.");
        // When this is false, AddPackage throws on any bundle or set at any level. It depends on
        // the recognition flag, the group and the card's IndividualMark value.
        var nestedAllowed = _recognition && Group is ProductGroup.VegetableOil or ProductGroup.Water && Text(Body, "IndividualMark") == EaeuDocumentMode.IndividualMark;
        foreach (var node in packages) AddPackage(node, null, nestedAllowed);
        // The provided codes must equal either every code in the tree or only the top-level codes.
        // For example, a bundle holding two units matches either all three codes or the bundle
        // code alone.
        var provided = exactCodes.Select(Id).ToHashSet(StringComparer.Ordinal);
        if (!provided.SetEquals(_byCode.Keys) && !provided.SetEquals(Rows.Where(r => r.Parent is null).Select(r => r.Code))) throw new InvalidOperationException("Файл сведений не соответствует карточке документа ЕАЭС.");
    }
    /// <summary>
    /// Returns a status text for the operator. Only a known top-level code changes the Scanned
    /// flags; unknown codes go to Unexpected, and repeats raise Duplicates.
    /// </summary>
    public string Scan(string value)
    {
        LastPackage = null;
        var code = Id(value);
        // A bare 18-digit code that is not a key is retried with the SSCC prefix, but only when
        // that prefixed key belongs to a bundle.
        if (!_byCode.ContainsKey(code) && code.Length == 18 && code.All(char.IsAsciiDigit) && _byCode.GetValueOrDefault(EaeuExport.Sscc + code)?.Kind == PpKind.Bundle)
            code = EaeuExport.Sscc + code;
        if (!_byCode.TryGetValue(code, out var r))
        {
            Unexpected.Add(code);
            return "КОД ОТСУТСТВУЕТ В КАРТОЧКЕ";
        }
        // A nested code marks nothing. It only names its top-level package, which has to be
        // scanned to mark the code.
        if (r.Parent is not null)
        {
            while (r.Parent is not null) r = r.Parent;
            LastPackage = r;
            return "УВЕДОМЛЕНИЕ: ВХОДИТ В ПАЧКУ " + r.Code;
        }
        // LastPackage is set before the duplicate check, so scanning a package again still reports
        // it as the last package.
        if (r.IsPackage) LastPackage = r;
        if (r.Scanned) { Duplicates++; return "УВЕДОМЛЕНИЕ: ДУБЛИКАТ В КАРТОЧКЕ"; }
        // Marks the row and, recursively, all of its descendants.
        void Mark(Row item) { item.Scanned = true; foreach (var child in item.Children) Mark(child); }
        Mark(r);
        return r.IsPackage ? "УВЕДОМЛЕНИЕ: ПАЧКА " + r.Code : "УВЕДОМЛЕНИЕ: ЕДИНИЦА";
    }
    /// <summary>
    /// Rows is flat, so this clears nested rows too. LastPackage is left as it is.
    /// </summary>
    public void ResetScans() { foreach (var row in Rows) row.Scanned = false; Unexpected.Clear(); Duplicates = 0; }
    public JsonObject Build(string number, DateTime documentDate, DateTime acceptedDate, bool withoutScan, bool partial)
    {
        if (!CanSubmit(Group)) throw new InvalidOperationException("Товарная группа недоступна для отправки EAEU_APPROVE_GOODS.");
        if (Unexpected.Count > 0) throw new InvalidOperationException("Удалите коды, отсутствующие в карточке идентификации, перед отправкой.");
        // With withoutScan the scan checks are skipped and every row is sent as accepted.
        if (!withoutScan && Scanned == 0) throw new InvalidOperationException("Отсканируйте хотя бы один пакет идентификации или снимите доверенность на сканирование.");
        // A full acceptance needs Scanned to equal Rows.Count, and both count nested rows. Partial
        // acceptance allows any non-zero count.
        if (!withoutScan && !partial && Scanned != Rows.Count) throw new InvalidOperationException("Сведения обо всех пакетах не получены; снимите доверенность на сканирование или разрешите частичный прием.");
        // The number is trimmed both here and in the output, so only the trimmed length of 1 to
        // 255 counts.
        if (number.Trim().Length is < 1 or > 255) throw new InvalidOperationException("Номер приемки должен содержать от 1 до 255 знаков.");
        // The document date may be up to tomorrow and the acceptance date up to today; both may be
        // at most five years back.
        if (documentDate.Date < DateTime.Today.AddYears(-5) || documentDate.Date > DateTime.Today.AddDays(1) || acceptedDate.Date < DateTime.Today.AddYears(-5) || acceptedDate.Date > DateTime.Today) throw new InvalidOperationException("Даты приема должны находиться в допустимом интервале.");
        var goods = new JsonArray();
        // Only top-level rows are added here, and Node recurses into children. Each child inherits
        // its top-level row's accept value rather than its own Scanned flag.
        foreach (var r in Rows.Where(r => r.Parent is null)) goods.Add(Node(r, withoutScan || r.Scanned));
        if (Group == ProductGroup.Milk)
        {
            // Only top-level entries are counted, since nested units sit inside their package
            // node's goods array; packages have no lot key and are skipped.
            var distinctLots = goods.Select(p => p?["lot"]?.ToString()).Where(x => x != null).Distinct().Count();
            if (distinctLots > 50) throw new InvalidOperationException("В документе с товарной группой «Молоко» не фиксируется более 50 различных кодов товара.");
        }
        // Card fields are copied as read from Body, while the number and dates come from the
        // caller.
        return new JsonObject
        {
            ["documentId"] = DocumentId,
            ["sellerPhone"] = Text(Body, "SellerPhone"),
            ["sellerINN"] = Text(Body, "InnRus"),
            ["SellerEmail"] = Text(Body, "SellerEmail"),
            ["ShipDate"] = Text(Body, "ShipDate"),
            ["DocName"] = Text(Body, "DocName"),
            ["introduceDocNumber"] = number.Trim(),
            ["introduceDocDate"] = documentDate.ToString(Iso),
            ["buyerAcceptanceDate"] = acceptedDate.ToString(Iso),
            ["introduceDocType"] = EaeuDocumentMode.AcceptDisposalType,
            ["introduceReceptionType"] = EaeuDocumentMode.NewReception,
            ["goods"] = goods,
        };
    }
    /// <summary>
    /// Validates one goods entry, creates and indexes its row, links it to its parent, and then
    /// recurses into a package's children.
    /// </summary>
    private void AddPackage(JsonNode node, Row parent, bool nestedAllowed)
    {
        if (node is not JsonObject package) throw new InvalidOperationException("Пачка карточки не является объектом.");
        var kind = Text(package, "goodsType");
        var isPackage = kind is PpKind.Bundle or PpKind.Set;
        // Rejects packages when nesting is not allowed, any input that already has a parentGoods
        // key, and any unknown goodsType. An empty type counts as a unit.
        if ((isPackage && !nestedAllowed) || package["parentGoods"] != null || kind is not ("" or PpKind.Unit or PpKind.UnitWareable or PpKind.Bundle or PpKind.Set)) throw new InvalidOperationException("Карточка содержит недопустимый тип пачки или иерархию комплекта.");
        // goodsCode is used when present, with code as the fallback.
        var rawCode = Text(package, "goodsCode").Length > 0 ? Text(package, "goodsCode") : Text(package, "code");
        var code = Id(rawCode);
        // Caps the whole tree at 100000 rows and blocks children under a parent of depth 5 or
        // more.
        if (code.Length == 0 || code.Any(char.IsControl) || Rows.Count >= 100000 || parent?.Depth >= 5) throw new InvalidOperationException("Карточка содержит недопустимый органайзер или уровень иерархии.");
        // Every kind except a bundle must have a code that starts with "019", has at least 19
        // characters and holds "21" at positions 16 and 17.
        if (kind != PpKind.Bundle && (!code.StartsWith("019") || code.Length < 19 || code[16..18] != "21")) throw new InvalidOperationException("Карточка содержит недопустимый серийный номер пачки: " + code);
        // The presence flags are derived from whether the matching text is non-empty, and
        // HasShelfLife is always true for Perfumery. Excise becomes "false" when the card's excise
        // is boolean false; otherwise it takes the exciseQuantity text.
        var row = new Row { Code = code, Parent = parent, Kind = kind.Length == 0 ? PpKind.Unit : kind, Source = package, Tnved = Text(package, "tnved"), Production = Text(package, "productionDate"), Expiration = Text(package, "expirationDate"), Batch = Text(package, "batchNumber"), Lot = Text(package, "lot"), Weight = Text(package, "weight"), Veterinary = Text(package, "usageType"), Plant = Text(package, "rawmaterialProducer"), Alcohol = Text(package, "volume"), Okpd = Text(package, "okpd"), HasShelfLife = Group == ProductGroup.Perfumery || Text(package, "expirationDate").Length > 0, FactorySerial = Text(package, "factorySerialNumber"), VeterinaryControl = Text(package, "usageType").Length > 0, ControlledRawMaterial = Text(package, "rawmaterialProducer").Length > 0, VariableWeight = Text(package, "weight").Length > 0, Excise = package["excise"]?.GetValue<bool>() == false ? "false" : Text(package, "exciseQuantity") };
        // Array items are joined with newlines here; AddUnitDetails splits them back on CR/LF.
        if (package["devices"] is JsonArray devices) row.DeviceSerials = string.Join(Environment.NewLine, devices.Select(x => x?.ToString()));
        if (package["imei"] is JsonArray imeis) row.Imei = string.Join(Environment.NewLine, imeis.Select(x => x?.ToString()));
        var permits = package["permissionDocument"] as JsonArray;
        // With exactly one permissionDocument, that object is used, or the package itself if the
        // item is not an object. With several, an empty object is used, so no permit is taken.
        // With none, the permit fields are read from the package itself.
        var permit = permits?.Count == 1 ? permits[0] as JsonObject ?? package : permits?.Count > 1 ? new JsonObject() : package;
        if (Text(permit, "documentNumber").Length > 0) { row.PermitType = Text(permit, "documentType"); row.PermitNumber = Text(permit, "documentNumber"); row.PermitDate = Text(permit, "documentDate"); }
        // A code repeated anywhere in the tree aborts the load before the row joins Rows or its
        // parent.
        if (!_byCode.TryAdd(code, row)) throw new InvalidOperationException("Карточка повторяет код идентификации: " + code);
        Rows.Add(row);
        parent?.Children.Add(row);
        if (isPackage)
        {
            // A package must list between 1 and 10000 direct children.
            if (package["goods"] is not JsonArray children || children.Count is < 1 or > 10000) throw new InvalidOperationException("Пачка не содержит корректного состава: " + code);
            // Rows grows by every descendant during the recursion, so the check after the loop
            // limits the whole subtree, not just the direct children.
            var before = Rows.Count;
            foreach (var child in children) AddPackage(child, row, nestedAllowed);
            if (Rows.Count - before > 10000) throw new InvalidOperationException("Суммарный объем документации по содержимому пачек превышает 10 000 кодов.");
        }
        else if (package["goods"] != null && (package["goods"] as JsonArray)?.Count != 0) throw new InvalidOperationException("Пачка единицы не может содержать состав: " + code);
    }
    /// <summary>
    /// Converts a row, and recursively its children, into an output node whose scanned value is the
    /// accept flag. Field checks run only for accepted rows.
    /// </summary>
    private JsonObject Node(Row row, bool accept)
    {
        var node = new JsonObject { [row.IsPackage ? "parentGoods" : "code"] = row.Code, ["scanned"] = accept };
        if (row.IsPackage)
        {
            // Accepted packages get only their date fields, because AddUnitDetails returns after
            // the dates for packages.
            if (accept) AddUnitDetails(row, node);
            node["goods"] = new JsonArray(row.Children.Select(child => (JsonNode)Node(child, accept)).ToArray());
            return node;
        }
        if (accept)
        {
            // Every accepted unit needs a TN VED code of exactly ten digits.
            if (!Regex.IsMatch(row.Tnved, "^[0-9]{10}$")) throw new InvalidOperationException("В карточке отсутствует корректный код ТН ВЭД ЕАЭС по пачке " + row.Code);
            node["tnved"] = row.Tnved;
            if (row.PermitNumber.Length > 0)
            {
                if (row.PermitType is not (EaeuPermitType.Preliminary or EaeuPermitType.Instruction or EaeuPermitType.Previous)) throw new InvalidOperationException("В карточке указан недопустимый тип разрешительного документа по пачке " + row.Code);
                // The date is parsed with ru-RU rules, must not be in the future and must meet a
                // minimum year that is lower for the Previous type. It is then rewritten in ISO
                // form.
                if (!DateTime.TryParse(row.PermitDate, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var permitDate) || permitDate.Date > DateTime.Today || permitDate.Year < (row.PermitType == EaeuPermitType.Previous ? 1900 : 2000)) throw new InvalidOperationException("В карточке указана недопустимая дата разрешительного документа по пачке " + row.Code);
                node["permissionDocument"] = new JsonArray(new JsonObject { ["documentType"] = row.PermitType, ["documentNumber"] = row.PermitNumber, ["documentDate"] = permitDate.ToString(Iso) });
            }
            else if (!row.PermitAlreadyProvided) throw new InvalidOperationException("Заполните разрешительный документ или подтвердите, что он уже указан изготовителем в карточке, по пачке " + row.Code);
            AddUnitDetails(row, node);
        }
        return node;
    }
    /// <summary>
    /// Applies the group-specific field rules and writes the valid values into p. Any failing rule
    /// throws with the field name and row code.
    /// </summary>
    private void AddUnitDetails(Row r, JsonObject p)
    {
        void Require(bool valid, string field) { if (!valid) throw new InvalidOperationException($"Карточка содержит недопустимое поле {field} по пачке {r.Code}."); }
        void Date(string key, string value, bool required, DateTime min, DateTime max)
        {
            // An empty optional date is skipped; an empty required date fails to parse and throws.
            if (!required && value.Length == 0) return;
            Require(DateTime.TryParse(value, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var parsed) && parsed.Date >= min && parsed.Date <= max, key == "productionDate" ? "productionDate" : "expirationDate");
            // In milk recognition mode, the parsed date must equal the date read from the card's
            // own field.
            if (_recognition && Group == ProductGroup.Milk) Require(DateTime.TryParse(Text(r.Source, key), out var sourceDate) && sourceDate.Date == parsed.Date, "productionDate");
            p[key] = parsed.ToString(Iso);
        }
        // Groups for which both production and expiration dates are required.
        var expiring = Group is ProductGroup.Antiseptic or ProductGroup.Autofluids or ProductGroup.Softdrinks or ProductGroup.Grocery or ProductGroup.Petfood or ProductGroup.Seafood or ProductGroup.Vetpharma or ProductGroup.Conserve or ProductGroup.Beer or ProductGroup.VegetableOil or ProductGroup.Nabeer or ProductGroup.Otp or ProductGroup.Electronics || (Group == ProductGroup.Milk && _recognition);
        var withoutWarranty = Group == ProductGroup.Radio && !r.Warranty;
        // The production date may be at most twenty years back and at most one day ahead.
        Date("productionDate", r.Production, expiring || withoutWarranty || Group is ProductGroup.Bicycle or ProductGroup.Gadgets or ProductGroup.Toys or ProductGroup.Perfumery or ProductGroup.Wheelchairs or ProductGroup.Tires or ProductGroup.Opticfiber || (Group == ProductGroup.Pharma && _recognition), DateTime.Today.AddYears(-20), DateTime.Today.AddDays(1));
        // Bundles never need an expiration date, and a given one must not be more than five years
        // in the past.
        Date("expirationDate", r.Expiration, r.Kind != PpKind.Bundle && (expiring || withoutWarranty || Group == ProductGroup.Water || ((Group is ProductGroup.Perfumery or ProductGroup.Toys or ProductGroup.Wheelchairs) && r.HasShelfLife)), DateTime.Today.AddYears(-5), new DateTime(2099, 12, 31));
        // Packages stop here, so the rules below apply only to units.
        if (r.IsPackage) return;
        // The quantity must be a non-negative integer. The output excise flag is true when it is
        // positive, and exciseQuantity is written only in that case.
        if (Group == ProductGroup.Autofluids || Group == ProductGroup.Softdrinks) { Require(long.TryParse(r.Excise, out var excise) && excise >= 0 && excise <= 99999999999999999L, "excise"); p["excise"] = excise > 0; if (excise > 0) p["exciseQuantity"] = excise; }
        // A comma counts as the decimal point, and at most one decimal place is allowed: "12,5"
        // passes but "12.55" fails.
        if (Group == ProductGroup.Perfumery) { Require(decimal.TryParse(r.Alcohol.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var vol) && vol >= 0 && vol <= 100 && decimal.Round(vol, 1) == vol, "volume"); p["volume"] = vol; }
        // Vetpharma always needs a numeric batch of up to 20 digits; for Wheelchairs a batch is
        // checked only when present.
        if (Group == ProductGroup.Vetpharma || (Group == ProductGroup.Wheelchairs && r.Batch.Length > 0)) { Require(Regex.IsMatch(r.Batch, Group == ProductGroup.Vetpharma ? "^[0-9]{1,20}$" : @"^\S{1,200}$"), "batchNumber"); p["batchNumber"] = r.Batch; }
        // Wheelchairs need at least one of batch, lot or factory serial. Lot is limited to 49
        // characters and serial to 30, both printable ASCII with no spaces.
        if (Group == ProductGroup.Wheelchairs) { Require(r.Batch.Length > 0 || r.Lot.Length > 0 || r.FactorySerial.Length > 0, "lot"); foreach (var item in new[] { ("lot", r.Lot, 49), ("factorySerialNumber", r.FactorySerial, 30) }) { if (item.Item2.Length != 0) { Require(item.Item2.Length <= item.Item3 && Regex.IsMatch(item.Item2, @"^[\x21-\x7F]{1,99}$"), item.Item1); p[item.Item1] = item.Item2; } } }
        // A milk lot may be left out only for short-life goods with an empty lot before a fixed
        // cutoff date; otherwise it is validated and, in recognition mode, must match the card.
        if (Group == ProductGroup.Milk) { if (!r.ShortLife || DateTime.Today >= new DateTime(2027, 3, 1) || r.Lot.Length > 0) { Require(Regex.IsMatch(r.Lot, @"^[\x21-\x7F]{1,20}$"), "lot"); if (_recognition) Require(r.Lot == Text(r.Source, "lot"), "lot"); p["lot"] = r.Lot; } }
        // The constructor derives VariableWeight from the weight text, so a mismatch arises only
        // when the caller changes one of them.
        Require(r.VariableWeight == (r.Weight.Length > 0), "weight");
        // Weight is an integer from 1 to 999999. In milk recognition mode its text must equal the
        // card's value.
        if (r.VariableWeight) { Require(int.TryParse(r.Weight, out var weight) && weight is >= 1 and <= 999999, "weight"); if (_recognition && Group == ProductGroup.Milk) Require(weight.ToString() == Text(r.Source, "weight"), "weight"); p["weight"] = weight; }
        Require(r.VeterinaryControl == (r.Veterinary.Length > 0), "usageType"); Require(r.ControlledRawMaterial == (r.Plant.Length > 0), "rawmaterialProducer");
        // Both fields accept a hyphenated GUID, and usageType also accepts the 32-digit form
        // without hyphens.
        foreach (var item in new[] { ("usageType", r.Veterinary), ("rawmaterialProducer", r.Plant) }) { if (item.Item2.Length != 0) { Require(Guid.TryParseExact(item.Item2, "D", out _) || item.Item1 == "usageType" && Guid.TryParseExact(item.Item2, "N", out _), item.Item1); p[item.Item1] = item.Item2; } }
        // OKPD is required for foreign cards or when present, and may hold only digits and dots, 2
        // to 8 characters long.
        if (Group == ProductGroup.Gadgets) { if (r.ForeignCard || r.Okpd.Length > 0) { Require(Regex.IsMatch(r.Okpd, @"^[0-9\.]{2,8}$"), "okpd"); p["okpd"] = r.Okpd; } }
        // Each list is split on line breaks and trimmed; it must hold 1 to 100 distinct values
        // matching the pattern, and is written as a JSON array.
        if (Group == ProductGroup.Gadgets) foreach (var item in new[] { ("imei", r.Imei, "^.{1,30}$"), ("devices", r.DeviceSerials, "^[A-Za-z0-9]{1,30}$") }) { if (!string.IsNullOrWhiteSpace(item.Item2)) { var values = item.Item2.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); Require(values.Length is > 0 and <= 100 && values.Distinct(StringComparer.Ordinal).Count() == values.Length && values.All(x => Regex.IsMatch(x, item.Item3)), item.Item1); p[item.Item1] = new JsonArray(values.Select(x => JsonValue.Create(x)).ToArray()); } }
    }
}
