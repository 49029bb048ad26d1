namespace ChestnyZnakCli;

/// <summary>UI texts by key: the documents section and the codes table's Excel export.</summary>
internal static class L
{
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
        ["Val_UploadReady_Filter"] = "Документы (*.xml;*.pdf;*.bpm2)|*.xml;*.pdf;*.bpm2|Все файлы (*.*)|*.*",
        ["Val_UploadReady_FileTooBig"] = "Файл пустой или больше 20 МБ.",
        ["Val_UploadReady_BadExtension"] = "Отправить можно файл .xml, .pdf или .bpm2.",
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
