namespace ChestnyZnakCli;

/// <summary>
/// Texts of the WB FBS receipts: the report's row results, the checks' reasons and the documents'
/// states. Other parts of the program add their own texts to this class.
/// </summary>
public static partial class L
{
    /// <summary>No problem: the report reader and its checks treat an empty text as "none".</summary>
    public const string FieldRequired = "";
    public const string Pending = "Не проверен";
    public const string ReadyToSend = "Готов к отправке";
    public const string OperationProcessing = "Отправляется";
    public const string Success = "Обработан";
    public const string OperationFailed = "Обработан с ошибками";
    public const string WbFbsSaleKind = "Вывод из оборота (продажа)";
    public const string WbFbsReturnKind = "Возврат в оборот";

    public const string WbFbsReportOpenFailed = "Не удалось открыть отчёт WB ФБС: файл пуст, больше 25 МБ или повреждён.";
    public const string WbFbsReportHeaderFailed = "В отчёте WB ФБС должна быть ровно одна строка заголовков с колонками кода маркировки и типа операции.";
    public static string WbFbsReportColumnFailed(string column) => $"В отчёте WB ФБС нет колонки «{column}» или она повторяется.";
    public const string WbFbsReportTooManyRows = "В отчёте WB ФБС больше 100 000 строк.";
    public const string WbFbsReportEmpty = "В отчёте WB ФБС нет строк с данными.";
    public const string WbFbsReportFormula = "В строке есть формулы Excel: вставьте значения";
    public const string WbFbsReportInvalidCode = "Неверный код маркировки";
    public const string WbFbsReportDuplicate = "Код повторяется или уже отправлялся: строка заблокирована";
    public const string WbFbsReportOperation = "Операция не «Продажа» и не «Возврат»";
    public const string WbFbsReportLegalNo = "Продажа не отмечена как легальная";
    public const string WbFbsReportCurrencyRub = "Валюта продажи не рубли";
    public const string WbFbsReportReturnProof = "Для возврата нужны дата и номер чека продажи";
    public const string WbFbsReportDateRange = "Дата не указана, в будущем или старше пяти лет";
    public const string WbFbsReportInvalidFiscal = "Неверный номер чека или фискального накопителя";
    public const string WbFbsReportMoneyScale = "Сумма должна быть больше нуля и с точностью до копеек";
    public const string WbFbsReportCodeNormalize = "Код маркировки записан не в сокращённом виде";

    public const string WbFbsReportUnsupported = "Товарная группа не поддерживается для чеков WB ФБС";
    public const string WbFbsReportInnRequired = "Не указан ИНН организации";
    public const string WbFbsReportMissingMark = "Код не найден в ответе Честного знака";
    public const string WbFbsReportMarkProblem = "Ошибка проверки кода: ";
    public const string WbFbsReportMarkMismatch = "Ответ Честного знака относится к другому коду";
    public const string WbFbsReportDuplicateResponse = "Честный знак вернул по коду несколько ответов";
    public const string WbFbsReportWrongGroup = "Код относится к другой товарной группе";
    public const string WbFbsReportNoOwner = "Владелец кода не указан";
    public static string WbFbsReportForeignOwner(string owner) => "Код принадлежит другому владельцу: ИНН " + owner;
    public const string WbFbsReportNotItem = "Код не является единицей товара";
    public const string WbFbsReportHasParent = "Код вложен в упаковку: сначала расформируйте её";
    public static string WbFbsReportStatusEx(string statusEx) => "Особое состояние кода: " + ApiDictionaries.Format(ApiDictionaries.StatusExtensions, statusEx);
    public const string WbFbsReportReturnEmitted = "Код не выводился из оборота: возврат невозможен";
    public const string WbFbsReportReturnStatus = "Статус кода не позволяет оформить возврат";
    public const string WbFbsReportWithdrawn = "Код помечен как выведенный из оборота: возврат невозможен";
    public static string WbFbsReportReturnReason(string reason) => "Код выведен из оборота не розничной продажей: " + reason;
    public const string WbFbsReportNoReason = "причина не указана";
    public const string WbFbsReportAlreadySold = "Код уже продан";
    public const string WbFbsReportSaleStatus = "Статус кода не позволяет оформить продажу";
    public const string WbFbsReportAlreadyWithdrawn = "Код уже выведен из оборота";

    public const string WbFbsDocumentSettings = "Для чеков WB ФБС нужны ИНН организации и поддерживаемая товарная группа.";
    public const string WbFbsDocumentRows = "Документы формируются только из проверенных строк без замечаний.";
    public const string WbFbsDocumentDuplicates = "В отправляемых строках повторяются коды маркировки.";
    public const string WbFbsDocumentAddress = "Для продажи укажите код ФИАС адреса места деятельности (GUID).";
    public const string WbFbsDocumentKpp = "КПП должен состоять из 9 символов.";

    // The documents section's and the codes table's Excel export texts, by key (MainWindow.Documents).

    /// <summary>The text of a key; a key the table lacks is shown as itself.</summary>
    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Common_AttentionTitle"] = "Внимание",
        ["Common_Cancelled"] = "Отменено.",
        ["Common_ConnectFirst"] = "Сначала подключитесь к организации и выберите товарную группу.",
        ["Common_DoneTitle"] = "Готово",
        ["Common_InputTitle"] = "Проверьте данные",
        ["Common_Ready"] = "Готово",
        ["Col_Direction"] = "Направление",

        // Excel export of the codes table, its products view and the documents list. A file name
        // is the name, "_", the row count and the suffix.
        ["Export_EmptyMessage"] = "Нет строк для выгрузки.",
        ["Export_EmptyTitle"] = "Выгрузка в Excel",
        ["Export_ErrorTitle"] = "Ошибка выгрузки в Excel",
        ["Export_FileNameCodes"] = "Коды",
        ["Export_FileNameProducts"] = "Товары",
        ["Export_FileNameDocuments"] = "Документы",
        ["Export_FileNameSuffix"] = ".xlsx",
        ["Export_Filter"] = "Книга Excel (*.xlsx)|*.xlsx",
        ["Export_Saved"] = "Файл сохранён: ",
        ["Export_SheetCodes"] = "Коды",
        ["Export_SheetProducts"] = "Товары",
        ["Export_ForEditing"] = "Выгрузить для правки в Excel",

        ["Val_BadInn"] = "ИНН подключённой организации не распознан. Подключитесь заново.",
        ["Val_BadReceiverInn"] = "В ИНН получателя укажите не меньше 3 цифр или оставьте поле пустым.",
        ["Val_BadReceiverInnTitle"] = "ИНН получателя",
        ["Val_PeriodOrder"] = "Начало периода позже его конца.",
        ["Val_PeriodOrderTitle"] = "Период",

        // The documents list. The *Found and *Status texts are formats: {0} the page, {1} the
        // documents found (at least) or read on the page, {2} the documents kept so far.
        ["Val_DocumentDetailsEmpty"] = "Выберите документ в списке.",
        ["Val_DocumentsLoading"] = "Загрузка документов…",
        ["Val_DocumentsLoadingBar"] = "Загружаю документы из ГИС МТ…",
        ["Val_DocumentsIncomingFound"] = "Входящие, страница {0}: документов не меньше {1}",
        ["Val_DocumentsOutgoingFound"] = "Исходящие, страница {0}: документов не меньше {1}",
        ["Val_DocumentsIncomingStatus"] = "Входящие, страница {0}: получено {1}, по отбору {2}",
        ["Val_DocumentsOutgoingStatus"] = "Исходящие, страница {0}: получено {1}, по отбору {2}",
        ["Val_DocumentsLoaded"] = "Загружено документов: ",
        ["Val_DocumentsLoadErrorTitle"] = "Ошибка загрузки документов",

        ["Val_DocumentDetailType"] = "Тип: ",
        ["Val_DocumentDetailStatus"] = "Статус: ",
        ["Val_DocumentDetailDate"] = "Дата документа: ",
        ["Val_DocumentDetailReceived"] = "Получен: ",
        ["Val_DocumentDetailSender"] = "Отправитель: ",
        ["Val_DocumentDetailReceiver"] = "Получатель: ",
        ["Val_DocumentDetailInvoice"] = "Счёт-фактура: ",
        ["Val_DocumentDetailNumber"] = "Номер: ",
        ["Val_DocumentDetailRelated"] = "Связанный документ: ",
        ["Val_DocumentDetailReason"] = "Причина вывода из оборота: ",
        ["Val_DocumentDetailErrors"] = "Ошибки:",

        // A ready document sent from a file; the confirmation is Fmt1 + file + Fmt2 + type + Fmt3.
        ["Val_UploadReady_Connect"] = "Чтобы отправить документ, подключитесь к организации и выберите товарную группу.",
        ["Val_UploadReady_PickType"] = "Выберите тип документа.",
        ["Val_UploadReady_Filter"] = "Документы (*.xml;*.json;*.bpm2)|*.xml;*.json;*.bpm2|Все файлы (*.*)|*.*",
        ["Val_UploadReady_FileTooBig"] = "Файл пустой или больше 20 МБ.",
        ["Val_UploadReady_BadExtension"] = "Отправить можно файл .xml, .json или .bpm2.",
        ["Val_UploadReady_SignedNeedsXml"] = "Для документа этого типа нужен файл .xml.",
        ["Val_UploadReady_SigNeedsBpm2"] = "Для документа этого типа нужен файл .bpm2.",
        ["Val_UploadReady_ConfirmFmt1"] = "Подписать и отправить файл «",
        ["Val_UploadReady_ConfirmFmt2"] = "» как документ «",
        ["Val_UploadReady_ConfirmFmt3"] = "»?",
        ["Val_UploadReady_ConfirmTitle"] = "Отправка документа",
        ["Val_UploadReady_Sending"] = "Подписание и отправка…",
        ["Val_UploadReady_AddedStatus"] = "Документ принят ГИС МТ, идентификатор: ",
        ["Val_UploadReady_Error"] = "Документ не отправлен.",

        // Annulment; the confirmation is Fmt1 + type + Fmt2 + number + Fmt3, the result CreatedFmt1
        // + id + CreatedFmt2.
        ["Val_AnnulDoc_ConfirmFmt1"] = "Аннулировать документ «",
        ["Val_AnnulDoc_ConfirmFmt2"] = "» № ",
        ["Val_AnnulDoc_ConfirmFmt3"] = "?\nДокумент аннулирования будет подписан и отправлен в ГИС МТ.",
        ["Val_AnnulDoc_ConfirmTitle"] = "Аннулирование документа",
        ["Val_AnnulDoc_Sending"] = "Отправка документа аннулирования…",
        ["Val_AnnulDoc_CreatedFmt1"] = "Документ аннулирования отправлен, идентификатор: ",
        ["Val_AnnulDoc_CreatedFmt2"] = ".\nСтатус появится в списке документов после обработки.",
        ["Val_AnnulDoc_CreatedTitle"] = "Аннулирование",
        ["Val_AnnulDoc_Created"] = "Документ аннулирования отправлен.",
        ["Val_AnnulDoc_Cancelled"] = "Аннулирование отменено.",
        ["Val_AnnulDoc_ErrorTitle"] = "Ошибка аннулирования",
    };
}

/// <summary>
/// The report's operation texts (a row's Operation), and the return type of a return document.
/// </summary>
public static class ReceiptTypes
{
    public const string WbFbsSale = "Продажа";
    public const string WbFbsReturn = "Возврат";
    public const string Exit = "RETAIL_RETURN";
}

/// <summary>The product groups (True API codes) whose WB FBS receipts the program sends.</summary>
public static class WbGroups
{
    public const string ShoeItem = "shoes";
    public const string CameraItem = "photo";
    public const string TobaccoItem = "tobacco";
    public const string PerfumeryProduct = "perfumery";
    // No True API group is told for photo frames: a code of its own that matches no real group.
    public const string PhotoFrame = "photo-frames";
    public const string TireItem = "tires";
    public const string WheelItem = "wheelchairs";
}

/// <summary>Extended status of cises/info for a code sold at retail.</summary>
public static class StatusExValues
{
    public const string Sold = StatusExtension.RetiredSale;
}

/// <summary>
/// Code statuses of cises/info that the FBS rules compare with, under the rules' names: a code in
/// circulation, not yet sold ("Emitted"), and one withdrawn from circulation, sold ("Introduced").
/// </summary>
public static class StatusValues
{
    public const string Emitted = ApiDictionaries.StatusIntroduced;
    public const string Introduced = RawStatuses.Retired;
}

/// <summary>Package types of cises/info.</summary>
public static class PackageTypes
{
    public const string Item = "UNIT";
    // The aggregates an EAEU position may be (their codes stay apart in the pricing draft).
    public const string BoxFull = Strings.PackagingBox;
    public const string BoxFullDetailed = "PACK";
    public const string Pallet = "PALLET";
}

/// <summary>Withdrawal reasons of cises/info; the first is also a sale document's action.</summary>
public static class WithdrawReasons
{
    public const string RetailSale = "RETAIL";
    public const string RetailSaleWithReturn = "REMOTE_SALE";
}

/// <summary>The document type of the receipt a sale or return refers to (a cash receipt).</summary>
public static class OperationFs
{
    public const string Sell = "RECEIPT";
}

/// <summary>The report's text for a row that has no receipt number.</summary>
public static class ReceiptNumber
{
    public const string Absent = "-";
}

/// <summary>cises/info's errorCode when the code was answered without error.</summary>
public static class ErrorCodes
{
    public const string Success = "0";
}

/// <summary>Formats and patterns of the FBS report and documents.</summary>
public static class Limits
{
    public const string Kpp = @"^\d{4}[\dA-Z]{2}\d{3}$";
    /// <summary>The fiscal drive's serial number: 16 digits.</summary>
    public const string FiscalSerial = @"^\d{16}$";
    /// <summary>A code without its check tail: GTIN (01) and serial number (21).</summary>
    public const string WbDataMatrix = @"^01\d{14}21[\x21-\x7E]{1,20}$";
    public const string ReportDateFormat = "dd.MM.yyyy";
    public const string WbDateFormat = "yyyy-MM-dd";
}

/// <summary>
/// JSON names of the FBS documents: a sale is a withdrawal (LK_RECEIPT), a return a return to
/// circulation (LP_RETURN).
/// </summary>
public static class FieldNames
{
    public const string Inn = "inn";
    public const string OperationType = "action";
    public const string DocDate = "action_date";
    public const string Operation = "document_type";
    public const string ReceiptFnNumber = "document_number";
    public const string ReceiptDate = "document_date";
    public const string FiasAddress = "fias_id";
    public const string Kpp = "kpp";
    public const string Products = "products";
    public const string Price = "product_cost";
    public const string IdCis = "cis";
    public const string InputFlow = "trade_participant_inn";
    public const string Type = "return_type";
    public const string DocFromRetail = "paid";
    public const string DocReceiptDate = "primary_document_date";
    public const string ProductList = "products";
}

/// <summary>Report column titles of the WB FBS report.</summary>
public static class ReportColumns
{
    public const string WbCode = "Код маркировки";
    public const string WbOperation = "Тип операции";
    public const string WbReceipt = "Номер чека";
    public const string WbRubles = "Сумма, руб.";
    public const string WbCurrency = "Валюта";
    public const string WbFiscal = "Номер ФН";
    public const string WbFiscalAlt = "Фискальный накопитель";
    public const string WbDate = "Дата чека";
    public const string WbLegal = "Легальная продажа";
    public const string WbOrder = "Номер заказа";
}

/// <summary>Folders of the program's data folder.</summary>
public static class AppFolders
{
    /// <summary>The FBS send journal: one file per sent row and per attempt.</summary>
    public const string JsonArchive = "wb-fbs-journal";
}

public static class FileNames
{
    /// <summary>Prefix of an FBS attempt's file in the journal.</summary>
    public const string WbFbsPrefix = "attempt-";
}
