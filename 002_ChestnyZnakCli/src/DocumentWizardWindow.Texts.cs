/*
 * Holds the Russian texts of the document wizard's code table as constants, grouped by stage:
 * reading code files, checking codes in True API, assembling sets, and removing, pasting or
 * picking codes. Labels holds the table's column and window captions. Many messages are split into
 * prefix, middle and suffix pieces that already carry their own spaces and punctuation, so callers
 * put numbers or names between them without adding separators. A few values are taken from
 * Strings, so those messages read the same wherever Strings is used.
 */
namespace ChestnyZnakCli;

/// <summary>Тексты работы мастера документов с кодами: загрузка, проверка, вставка, наборы.</summary>
internal static class CodeUi
{
    public const string Empty = "";
    public const string EmptyText = "";
    public const string EmptyValue = "";
    /// <summary>
    /// Standard numeric format with group separators and no fraction digits, so 12345 shows as "12
    /// 345" under a Russian culture; the separator comes from whatever culture formats the number.
    /// </summary>
    public const string CountFormat = "N0";

    // Files of codes (the same kinds as ExcelHelper reads).
    public const string FirstCodeExtension = ".xlsx";
    /// <summary>
    /// Extensions keep their leading dot, the same form Path.GetExtension returns.
    /// </summary>
    public const string SecondCodeExtension = ".csv";
    public const string ThirdCodeExtension = ".txt";
    /// <summary>
    /// Both this and the title below are taken from Strings rather than typed again, so the texts
    /// stay identical.
    /// </summary>
    public const string NoCodeFilesText = Strings.NoSupportedDroppedFiles;
    public const string NoCodeFilesTitle = Strings.LoadCodesTitle;
    public const string ReadingExcelText = "Читаю коды из файлов…";
    /// <summary>
    /// File names follow this prefix, joined by LoadedFileSeparator, as in "Файлы: a.xlsx, b.csv".
    /// </summary>
    public const string LoadedFilesPrefix = "Файлы: ";
    public const string LoadedFileSeparator = ", ";
    public const string LoadedCodesPrefix = "Загружено кодов: ";
    public const string ExcelReadErrorTitle = "Ошибка чтения файла";

    // Checking the codes in True API.
    public const string NoCodesText = "Сначала загрузите коды маркировки.";
    public const string CheckCodesTitle = "Проверка кодов";
    /// <summary>
    /// With the count after the prefix and CheckingApiSuffix after the count, this reads "Проверяю
    /// коды: 120 в Честном знаке…".
    /// </summary>
    public const string CheckingPrefix = "Проверяю коды: ";
    public const string CheckingApiSuffix = " в Честном знаке…";
    /// <summary>
    /// Progress reads "Проверено 40 из 120" when OutOfSeparator is placed between the two numbers.
    /// </summary>
    public const string ProcessedPrefix = "Проверено ";
    public const string OutOfSeparator = " из ";
    public const string ApiMissing = "Не найден";
    public const string NotFoundResult = "Код не найден в Честном знаке";
    public const string AlreadyIntroducedStatus = "Введён в оборот";
    public const string StatusMissing = "Статус не получен";
    public const string ForeignPackageStatus = "Код другой организации";
    // The owner problem names the phrase CodeRowColors marks as a problem row.
    public const string OwnerPrefix = "код не принадлежит организации: владелец ИНН ";
    /// <summary>
    /// With both INNs placed after their pieces, the problem reads "…владелец ИНН A, организация
    /// ИНН B".
    /// </summary>
    public const string OwnerMiddle = ", организация ИНН ";
    public const string EaeuReceiptEmissionProblem = "для приёмки из ЕАЭС нужен код единицы товара или комплекта, выпущенный при производстве (для пива — при создании маркированного товара)";
    /// <summary>
    /// The group's name goes between the opening guillemet here and the closing one in
    /// ForeignGroupProblemSuffix.
    /// </summary>
    public const string ForeignGroupProblemPrefix = "код другой товарной группы: «";
    public const string ForeignGroupProblemSuffix = "»";
    public const string AlreadyIntroducedProblem = "код уже введён в оборот";
    public const string WriteOffSaleStatusProblem = "списать можно только код в обороте, нанесённый или выпущенный";
    public const string SetAssemblyReady = "из кода можно собрать набор";
    public const string SetAssemblyUnavailable = "из кода набор собрать нельзя";
    /// <summary>
    /// The mark ends with a space and the separator is a semicolon plus a space, so problem phrases
    /// can follow the mark and be chained without extra spacing.
    /// </summary>
    public const string ProblemPrefix = "⚠ ";
    public const string ProblemSeparator = "; ";
    public const string OkResult = "Код проверен";
    public const string ForeignGroupsPrefix = "В таблице ";
    public const string ForeignGroupsMiddle = " кодов других товарных групп: ";
    public const string ProductGroupSeparator = ", ";
    /// <summary>
    /// Ends with a newline, so the ForeignGroupsCurrent sentence that follows starts on a line of
    /// its own.
    /// </summary>
    public const string ForeignGroupsSuffix = ".\n";
    public const string ForeignGroupsCurrent = "Выбрана товарная группа «";
    public const string ForeignGroupsEnd = "». Уберите эти коды или выберите их товарную группу.";
    public const string ForeignGroupsTitle = "Коды других товарных групп";
    /// <summary>
    /// Each middle piece starts with "; ". Placed in declared order with counts between them, they
    /// read "Проверено кодов: 120; в обороте: 80; найдено других: 5; не найдено: 3."
    /// </summary>
    public const string CheckedPrefix = "Проверено кодов: ";
    public const string CheckedMiddle = "; в обороте: ";
    public const string CheckedMiddle2 = "; найдено других: ";
    public const string CheckedMiddle3 = "; не найдено: ";
    public const string CheckedSuffix = ".";
    /// <summary>
    /// Only a newline, so whatever follows the summary starts on its own line.
    /// </summary>
    public const string CheckedPermitsPrefix = "\n";

    // Sets assembled from checked codes.
    public const string CatalogMissingText = "Национальный каталог не подключён: собрать наборы нельзя.";
    public const string SetAssemblyMethodError = "Способ выпуска кодов не подходит для сборки набора.";
    public const string CheckedSetsTitle = "Сборка наборов";
    public const string MainWindowMissingText = "Главное окно приложения не найдено.";
    public const string CheckedSetsReady = "Наборы собраны: проверьте коды заново.";
    /// <summary>
    /// Same text as CheckedSetsTitle, kept under its own name for the error box.
    /// </summary>
    public const string CheckedSetsErrorTitle = "Сборка наборов";
    public const string SetLoadErrorTitle = "Заказы наборов";

    // Removing, pasting and picking codes.
    public const string RemovedRowsLead = "Убрано позиций: ";
    public const string RemovedRowsMiddle = "; осталось ";
    public const string RemovedRowsSuffix = ".";
    public const string EmptyClipboardText = Strings.ClipboardHasNoCodes;
    public const string PasteCodesTitle = Strings.PasteCodesTitle;
    public const string PastedFromClipboard = "Из буфера обмена";
    /// <summary>
    /// With the added count and the new total, this reads "Добавлено кодов: 10; всего 130".
    /// </summary>
    public const string PastedAddedPrefix = "Добавлено кодов: ";
    public const string PastedAddedMiddle = "; всего ";
    public const string PicksLoadedText = "Коды из заказов";
    public const string PickedAddedPrefix = "Добавлено кодов из заказов: ";
    public const string NoAvailableCodesText = "Нет кодов для выбора: сначала загрузите коды в главном окне.";
    public const string SelectCodesTitle = "Выбор кодов";
    public const string SelectedPrefix = "Выбрано кодов: ";
}

/// <summary>Подписи мастера документов: таблица кодов, позиции выгрузки ЕАЭС.</summary>
internal static class Labels
{
    public const string Codes = "Коды маркировки";
    public const string CodesIn = "Коды по позициям";
    public const string Code = "Код маркировки";
    public const string CheckResult = "Результат проверки";
    public const string CheckDescription = "Статус кода";
    public const string Close = "Закрыть";
    public const string UnsupportedOperation = "Операция недоступна для выбранной товарной группы.";
    // Grouping key of the positions that are not packages of their own.
    public const string NoValue = "";
}
