using System.Windows;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    // The operations under the names the code checks read them by. Each is one of the wizard's
    // operation codes (Api), so one operation has one code whatever the name it is read under.
    private const string AggregationLoad = Api.LkOut;
    private const string ExportEaeu = Api.LkOut;
    private const string ExportNonEaeu = Api.Utilisation;
    private const string ReceiptEaeu = Api.EaeuReceipt;
    private const string ReceiptFacility = Api.DocEdoIn;
    private const string ReceiptEntrance = Api.LkImport;
    private const string IntroductionFacility = Api.LkWriteOff;
    private const string WriteOffSale = Api.LkReceipt;
    private const string WriteOffSet = Api.LkSetsAggregation;

    /// <summary>
    /// The operations the wizard offers, in the order of the operation list. The constructor keeps
    /// those available for the product group (and, for introduction only, the introduction ones).
    /// </summary>
    private static readonly List<OperationItem> Operations =
    [
        new(Api.LkWriteOff, "Ввод в оборот: производство в РФ",
            "Ввод в оборот произведённых товаров: вид производства, дата производства и разрешительный документ."),
        new(Api.LkLoad, "Ввод в оборот: товары из стран ЕАЭС",
            "Ввод в оборот товаров, ввезённых из стран ЕАЭС: поставщик, номер и дата документа оборота."),
        new(Api.LkImport, "Ввод в оборот: импорт",
            "Ввод в оборот ввезённых товаров по таможенной декларации: номер и дата декларации, страна отправки."),
        new(Api.DocEdoIn, "Ввод в оборот: импорт через ФТС",
            "Ввод в оборот ввезённых товаров по сведениям ФТС: номер декларации на товары и разрешительные документы."),
        new(Api.SellFss, "Ввод в оборот: контрактное производство",
            "Ввод в оборот товаров, произведённых по договору: ИНН второй стороны договора и дата производства."),
        new(Api.LkRemainsMarking, "Ввод в оборот: маркировка остатков",
            "Ввод в оборот промаркированных остатков товара: дата операции."),
        new(Api.LkReceipt, "Вывод из оборота",
            "Вывод товаров из оборота: основание, номер и дата документа."),
        new(Api.Utilisation, "Выбытие кодов",
            "Выбытие кодов маркировки: причина, номер и дата документа."),
        new(Api.LkReturn, "Возврат в оборот",
            "Возврат товаров в оборот: причина возврата и первичный документ."),
        new(Api.DocWithdraw, "Корректировка сведений о кодах",
            "Изменение сведений о введённых в оборот кодах: дата производства, срок годности, ТН ВЭД, вес, ВСД и разрешительные документы."),
        new(Api.LkOut, "Экспорт в страны ЕАЭС",
            "Вывод товаров на экспорт в страны ЕАЭС: страна назначения, документ отгрузки, цены и налоги по позициям."),
        new(Api.EaeuReceipt, "Приёмка товаров из ЕАЭС",
            "Приёмка товаров, отгруженных из стран ЕАЭС: проверка и подтверждение поступивших кодов."),
        new(Api.LkAggregation, "Агрегирование",
            "Упаковка кодов в транспортную упаковку: код упаковки и коды её содержимого."),
        new(Api.LkSetsAggregation, "Формирование наборов",
            "Формирование набора: код набора и коды его состава."),
        new(Api.DocEdoOut, "Документ отгрузки",
            "Документ отгрузки по номеру, без списка кодов."),
        new(Api.LkCorrections, "Корректировочный документ",
            "Корректировочный документ по номеру, без списка кодов."),
        new(DocumentOperationCodes.AtkTransfer, "Агрегированный таможенный код",
            "Формирование агрегированного таможенного кода (АТК) и передача его содержимого."),
        new(j.daltedor.plm(), "Перемаркировка",
            "Перемаркировка кодов открывается в отдельной рабочей области."),
    ];

    /// <summary>
    /// The operations with their own workspaces go by the group's capability for them, as
    /// ProductGroupRules does for the documents it routes to capability sets; every other
    /// operation by the documents table.
    /// </summary>
    private static bool IsAvailableForProductGroup(string operation, string productGroup) => operation switch
    {
        Api.LkOut => ProductGroupRules.EaeuExportGroups.Contains(productGroup),
        Api.LkSetsAggregation => ProductGroupRules.CanFormSets(productGroup),
        Api.LkAggregation => ProductGroupRules.CanAggregateBoxes(productGroup),
        DocumentOperationCodes.AtkTransfer => ProductGroupRules.CanAggregateAtk(productGroup),
        _ => ProductGroupRules.IsDocumentAvailable(operation, productGroup),
    };

    /// <summary>The operations that put codes into circulation (the introduction workspace's documents).</summary>
    private static bool IsIntroductionOperation(string operation) =>
        operation is Api.LkWriteOff or Api.LkLoad or Api.LkImport or Api.DocEdoIn or Api.SellFss or Api.LkRemainsMarking;

    /// <summary>
    /// Operations whose documents carry permit documents per GTIN: the introduction documents.
    /// </summary>
    private static bool UsesPermitDocuments(string operation) => IsIntroductionOperation(operation);
}
