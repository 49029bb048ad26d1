/*
 * Maps True API code values (emission types, extended statuses, package types, document statuses
 * and types) to the Russian names shown to the user, and holds the code strings other code
 * compares with, such as the EMITTED and RETIRED statuses that AggregationChecks counts. The small
 * constant classes below supply several of the keys for the name tables, so each such value is
 * written once and used both in comparisons and in lookups. Format turns any code into display
 * text: the Russian name when a table knows it, the raw code when it does not, and "" for no code.
 */
namespace ChestnyZnakCli;

/// <summary>
/// True API codes (document types and statuses, emission types, extended statuses, package types)
/// with their Russian names, and the code values other code compares with.
/// </summary>
public static class ApiDictionaries
{
    // Emission types of cises/info ("emissionType").
    public const string EmissionProduction = "LOCAL";
    /// <summary>
    /// These constants are keys of EmissionTypes below, so a comparison elsewhere and the shown
    /// name use the same string.
    /// </summary>
    public const string EmissionOwnAccount = "OWN_ACCOUNT";
    public const string EmissionToOrder = "CONTRACT";
    public const string EmissionMarkedGoodsCreation = "MARKED_GOODS_CREATION";

    // Code statuses of cises/info ("status").
    public const string StatusEmitted = "EMITTED";
    public const string StatusNotYetEmitted = "APPLIED_NOT_PAID";
    public const string StatusApplied = "APPLIED";
    public const string StatusAppliedPaid = "APPLIED_PAID";
    /// <summary>
    /// RawStatuses.InCirculation aliases this value, so both names always compare equal.
    /// </summary>
    public const string StatusIntroduced = "INTRODUCED";

    // Package types of cises/info ("packageType").
    public static string PackageUnit => "UNIT";
    /// <summary>
    /// Declared as properties rather than constants; they still work as keys of PackageTypes
    /// because that table is filled when the class is first used.
    /// </summary>
    public static string PackageBundle => "BUNDLE";

    /// <summary>
    /// Every table uses the ordinal comparer, so lookups are case-sensitive: "local" finds no name,
    /// and Format shows it as "local".
    /// </summary>
    public static readonly Dictionary<string, string> EmissionTypes = new(StringComparer.Ordinal)
    {
        [EmissionProduction] = "Производство в РФ",
        ["FOREIGN"] = "Ввезён в РФ",
        ["REMAINS"] = "Маркировка остатков",
        ["CROSSBORDER"] = "Ввезён из стран ЕАЭС",
        ["REMARK"] = "Перемаркировка",
        ["COMMISSION"] = "Принят на комиссию от физического лица",
        [EmissionOwnAccount] = "Производство за свой счёт",
        [EmissionToOrder] = "Контрактное производство",
        [EmissionMarkedGoodsCreation] = "Создание маркированного товара",
    };

    /// <summary>
    /// The initializers assign through the indexer, so a repeated key would silently keep its last
    /// name instead of throwing.
    /// </summary>
    public static readonly Dictionary<string, string> StatusExtensions = new(StringComparer.Ordinal)
    {
        [StatusExtension.RetiredSale] = "Продан в розницу",
        [StatusExtension.Accountable] = "Подлежит учёту",
        [StatusExtension.Refused] = "Отказ в приёмке",
        [StatusExtension.ProductionOrderProcessing] = "Идёт обработка заказа на производство",
        ["WAIT_SHIPMENT"] = "Ожидает подтверждения отгрузки",
        ["WAIT_TRANSFER_TO_OWNER"] = "Ожидает передачи собственнику",
        ["WAIT_REMARK"] = "Ожидает перемаркировки",
        ["REMARK_RETIRED"] = "Выведен при перемаркировке",
        ["RETIRED_CANCELLATION"] = "Списан",
        ["RETIRED_RETURN"] = "Возвращён физическому лицу",
        ["RETIRED_DONATION"] = "Безвозмездная передача",
        ["RETIRED_EXPORT"] = "Экспорт за пределы ЕАЭС",
        ["RETIRED_EAS_EXPORT"] = "Экспорт в страны ЕАЭС",
        ["EMPTY"] = "Пустой",
    };

    /// <summary>
    /// Codes that are not listed, such as a future package level, still display, because Format
    /// falls back to the raw code.
    /// </summary>
    public static readonly Dictionary<string, string> PackageTypes = new(StringComparer.Ordinal)
    {
        [PackageUnit] = "Единица товара",
        [PackageBundle] = "Комплект",
        ["GROUP"] = "Групповая упаковка",
        ["SET"] = "Набор",
        ["BOX"] = "Транспортная упаковка",
        ["ATK"] = "Агрегированный таможенный код",
        ["LEVEL1"] = "Упаковка первого уровня",
        ["LEVEL2"] = "Упаковка второго уровня",
    };

    /// <summary>
    /// Three keys come from TrueApiDocumentStatuses, so the statuses the documents list compares
    /// with always have a name here.
    /// </summary>
    public static readonly Dictionary<string, string> DocumentStatuses = new(StringComparer.Ordinal)
    {
        [TrueApiDocumentStatuses.InProgress] = "Проверяется",
        ["CHECKED_OK"] = "Обработан",
        ["CHECKED_NOT_OK"] = "Обработан с ошибками",
        ["PROCESSING_ERROR"] = "Техническая ошибка",
        ["UNDEFINED"] = "Не определён",
        ["CANCELLED"] = "Аннулирован",
        ["ACCEPTED"] = "Принят",
        ["WAIT_ACCEPTANCE"] = "Ожидает приёмки",
        ["WAIT_PARTICIPANT_REGISTRATION"] = "Ожидает регистрации участника",
        ["PARSE_ERROR"] = "Ошибка при разборе",
        [TrueApiDocumentStatuses.NewApp] = "Новый",
        [TrueApiDocumentStatuses.ToDo] = "Ожидает обработки",
    };

    /// <summary>
    /// Inside this class the simple name DocumentTypes binds to this field, so the keys from the
    /// DocumentTypes class must be fully qualified.
    /// </summary>
    public static readonly Dictionary<string, string> DocumentTypes = new(StringComparer.Ordinal)
    {
        ["AGGREGATION_DOCUMENT"] = "Агрегирование",
        ["AGGREGATION_DOCUMENT_CSV"] = "Агрегирование (CSV)",
        ["AGGREGATION_DOCUMENT_XML"] = "Агрегирование (XML)",
        ["DISAGGREGATION_DOCUMENT"] = "Расформирование агрегата",
        ["DISAGGREGATION_DOCUMENT_CSV"] = "Расформирование агрегата (CSV)",
        ["DISAGGREGATION_DOCUMENT_XML"] = "Расформирование агрегата (XML)",
        ["REAGGREGATION_DOCUMENT"] = "Трансформация агрегата",
        ["REAGGREGATION_DOCUMENT_CSV"] = "Трансформация агрегата (CSV)",
        ["REAGGREGATION_DOCUMENT_XML"] = "Трансформация агрегата (XML)",
        [ChestnyZnakCli.DocumentTypes.LpIntroduction] = "Ввод в оборот: производство в РФ",
        ["LP_INTRODUCE_GOODS_CSV"] = "Ввод в оборот: производство в РФ (CSV)",
        ["LP_INTRODUCE_GOODS_XML"] = "Ввод в оборот: производство в РФ (XML)",
        [ChestnyZnakCli.DocumentTypes.LpIntroductionUniversal] = "Ввод в оборот: универсальный",
        [ChestnyZnakCli.DocumentTypes.LpOrderIntroduction] = "Ввод в оборот: контрактное производство",
        ["LP_GOODS_IMPORT"] = "Ввод в оборот: импорт",
        ["LP_GOODS_IMPORT_CSV"] = "Ввод в оборот: импорт (CSV)",
        ["LP_GOODS_IMPORT_XML"] = "Ввод в оборот: импорт (XML)",
        ["LP_FTS_INTRODUCE"] = "Ввод в оборот: импорт с ФТС",
        ["CROSSBORDER"] = "Ввод в оборот: трансграничная торговля ЕАЭС",
        ["LP_INTRODUCE_OST"] = "Ввод в оборот: маркировка остатков",
        ["LP_INTRODUCE_OST_CSV"] = "Ввод в оборот: маркировка остатков (CSV)",
        ["LP_INTRODUCE_OST_XML"] = "Ввод в оборот: маркировка остатков (XML)",
        [ChestnyZnakCli.DocumentTypes.LpRealization] = "Отгрузка",
        ["LP_SHIP_GOODS_CSV"] = "Отгрузка (CSV)",
        ["LP_SHIP_GOODS_XML"] = "Отгрузка (XML)",
        ["LP_ACCEPT_GOODS"] = "Приёмка",
        ["LP_ACCEPT_GOODS_XML"] = "Приёмка (XML)",
        [ChestnyZnakCli.DocumentTypes.LpOrderRealization] = "Передача контрактному заказчику",
        [ChestnyZnakCli.DocumentTypes.LpReturn] = "Возврат в оборот",
        ["LP_RETURN_CSV"] = "Возврат в оборот (CSV)",
        ["LP_RETURN_XML"] = "Возврат в оборот (XML)",
        [ChestnyZnakCli.DocumentTypes.LpVipp] = "Вывод из оборота",
        ["LK_RECEIPT_CSV"] = "Вывод из оборота (CSV)",
        ["LK_RECEIPT_XML"] = "Вывод из оборота (XML)",
        ["LK_REMARK"] = "Перемаркировка",
        ["LK_REMARK_CSV"] = "Перемаркировка (CSV)",
        ["LK_REMARK_XML"] = "Перемаркировка (XML)",
        ["LP_CANCEL_SHIPMENT"] = "Отмена отгрузки",
        ["LK_GTIN_RECEIPT"] = "Вывод из оборота КИ GTIN",
        ["LK_GTIN_RECEIPT_CANCEL"] = "Отмена вывода из оборота КИ GTIN",
        ["EAS_CROSSBORDER_EXPORT"] = "Экспорт в страны ЕАЭС",
        ["EAS_CROSSBORDER_EXPORT_CSV"] = "Экспорт в страны ЕАЭС (CSV)",
        ["RECEIPT"] = "Чек",
        ["RECEIPT_RETURN"] = "Чек возврата",
        ["UNIVERSAL_TRANSFER_DOCUMENT"] = "УПД",
        ["UNIVERSAL_TRANSFER_DOCUMENT_FIX"] = "УКД",
        [ChestnyZnakCli.DocumentTypes.IpLp] = "Ввод в оборот индивидуальным предпринимателем",
        [ChestnyZnakCli.DocumentTypes.AnnulmentLpIntroduction] = "Аннулирование ввода в оборот",
        [ChestnyZnakCli.DocumentTypes.AnnulmentLpCirculation] = "Аннулирование документа оборота",
        [ChestnyZnakCli.DocumentTypes.AnnulmentLpOrderRealization] = "Аннулирование передачи контрактному заказчику",
        [ChestnyZnakCli.DocumentTypes.AnnulmentIpLp] = "Аннулирование ввода в оборот индивидуальным предпринимателем",
    };

    /// <summary>The Russian name of a code, else the code itself; "" for no code.</summary>
    public static string Format(Dictionary<string, string> names, string? code) =>
        string.IsNullOrWhiteSpace(code) ? "" : names.TryGetValue(code, out var name) ? name : code;

    /// <summary>
    /// Example: "LP_SHIP_GOODS" gives "Отгрузка", an unlisted "FOO" gives "FOO", and null or
    /// whitespace gives "".
    /// </summary>
    public static string FormatDocumentType(string? type) => Format(DocumentTypes, type);

    /// <summary>
    /// Example: "CHECKED_OK" gives "Обработан", the same value TrueApiStates.Processed holds.
    /// </summary>
    public static string FormatDocumentStatus(string? status) => Format(DocumentStatuses, status);
}

/// <summary>Extended code statuses (cises/info "statusEx") that other code compares with.</summary>
public static class StatusExtension
{
    /// <summary>
    /// Both constants are keys of ApiDictionaries.StatusExtensions, so a compared status and its
    /// shown name always stay in step.
    /// </summary>
    public const string RetiredSale = "RETIRED_SALE";
    public const string Accountable = "ACCOUNTABLE";
    public static string Refused => "REFUSED";
    public static string ProductionOrderProcessing => "PRODUCTION_ORDER_PROCESSING";
}

/// <summary>The document_format of a document created through True API.</summary>
public static class DocumentFormats
{
    /// <summary>
    /// The JSON form of a document is identified by the value "MANUAL", not by a name containing
    /// JSON.
    /// </summary>
    public const string Json = "MANUAL";
    public const string Xml = "XML";
    public const string Excel = "XLSX";
    /// <summary>
    /// Unlike the three constants above, this value is a property and so cannot be used in a switch
    /// case label or an attribute.
    /// </summary>
    public static string Bpm2 => "BPM2";
}

/// <summary>Document types that the documents list treats on their own (annulment).</summary>
public static class DocumentTypes
{
    /// <summary>
    /// Every value in this class is also a key in ApiDictionaries.DocumentTypes, so each of these
    /// types has a Russian name.
    /// </summary>
    public const string LpIntroduction = "LP_INTRODUCE_GOODS";
    public const string LpOrderIntroduction = "LP_CONTRACT_COMMISSIONING";
    public const string LpIntroductionUniversal = "LP_INTRODUCE_GOODS_UNIVERSAL";
    public const string LpRealization = "LP_SHIP_GOODS";
    public const string LpReturn = "LP_RETURN";
    public const string LpVipp = "LK_RECEIPT";
    public const string LpOrderRealization = "LP_CONTRACT_TRANSFER";
    public const string IpLp = "LP_INDI_COMMISSIONING";
    /// <summary>
    /// The annulment types are properties, so they can be dictionary keys and runtime comparands
    /// but not constant patterns.
    /// </summary>
    public static string AnnulmentLpIntroduction => "LP_INTRODUCE_GOODS_CANCEL";
    public static string AnnulmentLpCirculation => "LP_CIRCULATION_CANCEL";
    public static string AnnulmentLpOrderRealization => "LP_CONTRACT_TRANSFER_CANCEL";
    public static string AnnulmentIpLp => "LP_INDI_COMMISSIONING_CANCEL";
}

/// <summary>Document statuses of the documents list that other code compares with.</summary>
public static class TrueApiDocumentStatuses
{
    /// <summary>
    /// All three are keys of ApiDictionaries.DocumentStatuses.
    /// </summary>
    public const string InProgress = "IN_PROGRESS";
    public const string NewApp = "NEW";
    public const string ToDo = "TODO";
}

/// <summary>Processing states of a submitted document.</summary>
public static class TrueApiStates
{
    /// <summary>
    /// The same string as the "CHECKED_OK" key in DocumentStatuses, so a processed document shows
    /// as "Обработан".
    /// </summary>
    public static string Processed => "CHECKED_OK";
}

/// <summary>Code statuses of cises/info as the remarking window compares them.</summary>
public static class RawStatuses
{
    /// <summary>
    /// Defined through StatusIntroduced, so both names always hold "INTRODUCED".
    /// </summary>
    public const string InCirculation = ApiDictionaries.StatusIntroduced;
    /// <summary>
    /// AggregationChecks counts a code as withdrawn when its status equals this value or when it
    /// carries the withdrawal mark.
    /// </summary>
    public const string Retired = "RETIRED";
}
