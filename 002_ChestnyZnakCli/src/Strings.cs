namespace ChestnyZnakCli;

/// <summary>Тексты и значения главного окна, мастера документов, отправки WB FBS и выбора кодов из базы.</summary>
internal static class Strings
{
    // National Catalog lookup for the codes table (MainWindow.CatalogInfo).
    public const string CatalogNoGtinSelected = "В выбранных строках нет GTIN: сведения из Национального каталога запросить не по чему.";
    public const string CatalogTitle = "Национальный каталог";
    public const string CatalogRequestPrefix = "Запрашиваю карточки Национального каталога: GTIN ";
    public const string CatalogRequestSuffix = "...";
    public const string CatalogLoadingStatus = "Загрузка сведений из Национального каталога...";
    public const string CatalogProgressPrefix = "Национальный каталог: обработано GTIN ";
    public const string CatalogProgressOf = " из ";
    public const string CatalogProgressSuffix = "...";
    public const string CatalogRetryPrefix = "Повторный запрос по GTIN без карточки: ";
    public const string CatalogRetrySuffix = "...";
    public const string CatalogRequestCancelled = "Запрос к Национальному каталогу отменён.";
    public const string CardsFoundPrefix = "Карточки найдены: ";
    public const string CardsFoundRowsMiddle = " GTIN. Заполнено строк: ";
    public const string CardsFoundSuffix = ".";
    /// <summary>
    /// The two leading line breaks leave a blank line after the error text this note follows.
    /// </summary>
    public const string CardsAppliedNote = "\n\nУже полученные карточки применены к таблице.";
    public const string CatalogErrorTitle = "Ошибка Национального каталога";

    // Catalog attribute names, looked up by name in the card.
    public const string AttrArticle = "Артикул";
    public const string AttrModel = "Модель";
    public const string AttrComposition = "Состав";
    public const string AttrUpperMaterial = "Материал верха";
    public const string AttrProductMaterial = "Материал изделия";
    public const string AttrColor = "Цвет";
    public const string AttrProductColor = "Цвет изделия";
    public const string AttrProductKind = "Вид товара";
    public const string AttrItemKind = "Вид изделия";
    public const string AttrTargetGender = "Целевой пол";
    public const string AttrProductionCountry = "Страна производства";
    public const string AttrManufactureCountry = "Страна изготовления";
    public const string AttrShelfLifeType = "Тип срока годности";
    public const string AttrConformityCertificate = "Сертификат соответствия";
    public const string AttrConformityDeclaration = "Декларация о соответствии";
    // Stored when the card gives no shelf life, so the column counts as filled.
    public const string ShelfLifeNotStated = "не указан";

    // Column layout key of the codes table, the same as in MainWindow.State.
    public const string ResultsLayoutKey = "results:main";
    public const string Empty = "";

    // GTIN and code files.
    public const string CodeFilesFilter = "Файлы Excel, CSV и TXT (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt|Все файлы (*.*)|*.*";
    /// <summary>
    /// Lower-case, each with its leading dot.
    /// </summary>
    public static readonly string[] CodeFileExtensions = [".xlsx", ".csv", ".txt"];
    public const string ChooseGtinFilesTitle = "Выберите файлы с GTIN";
    public const string ChooseCodeFilesTitle = "Выберите файлы с кодами маркировки";
    public const string GtinFilesPrefix = "GTIN: ";
    public const char FileNameSeparator = ';';
    /// <summary>
    /// The first progress line, before any file is read. Later lines are built as
    /// ReadingFilesPrefix + done + ReadingFilesOf + total + ReadingFilesSuffix, e.g. "Читаю файлы:
    /// 3 из 10...".
    /// </summary>
    public const string ReadingFilesStart = "Читаю файлы: 0 из ";
    public const string ReadingFilesPrefix = "Читаю файлы: ";
    public const string ReadingFilesOf = " из ";
    public const string ReadingFilesSuffix = "...";
    /// <summary>
    /// Ends with a blank line so the per-file errors appended after it stand apart.
    /// </summary>
    public const string NoGtinInFiles = "Ни в одном файле не найдено GTIN.\n\n";
    /// <summary>
    /// static readonly rather than const, since Environment.NewLine is only known at run time.
    /// </summary>
    public static readonly string LineBreak = Environment.NewLine;
    public const string GtinLoadTitle = "Загрузка GTIN";
    /// <summary>
    /// Joined as "Файлов: 2. Загружено GTIN: 150. Ошибок: 0.".
    /// </summary>
    public const string GtinLoadedFilesPrefix = "Файлов: ";
    public const string GtinLoadedCountMiddle = ". Загружено GTIN: ";
    public const string GtinLoadedErrorsMiddle = ". Ошибок: ";
    public const string GtinLoadedSuffix = ".";
    public const string GtinFileErrorsTitle = "Ошибки чтения файлов с GTIN";
    public const string FileReadErrorTitle = "Ошибка чтения файла";
    public const string ClipboardHasNoCodes = "В буфере обмена нет текста с кодами маркировки.";
    public const string PasteCodesTitle = "Вставка кодов";
    public const string NoSupportedDroppedFiles = "Среди перетащенных файлов нет поддерживаемых: нужны файлы .xlsx, .csv или .txt.";
    public const string LoadCodesTitle = "Загрузка кодов";

    // Document wizard: information change, import through customs (FTS), acceptance of goods.
    // Emission types and package types are True API values, compared with the upper-cased code info.
    public const string CodeEmissionProduction = "FOREIGN";
    public const string CodeEmissionReintroduced = "REMARK";
    public const string PackagingAggregation = "ATK";
    public const string PackagingBox = "BOX";
    public const string PackagingOperator = "GROUP";
    // Permit kinds compared with the wizard's permit combo value: documents taken from the
    // catalog card, and no document at all.
    public const string PermitFromCard = "card";
    public const string RuleOnly = "none";
    // True API product group codes.
    public const string GroupFootwear = "shoes";
    public const string GroupFish = "seafood";
    public const string GroupUhtOlivePet = "vegetableoil";
    // A marking code in machine form starts with AI 01, 14 GTIN digits, then AI 21.
    public const string CodePrefixOld = "01";
    public const string CodeGtinSerialSeparator = "21";
    public const string AcceptCommerceFiasValue = "false";

    /// <summary>
    /// Stop text is FtsEmissionStop1 + code + FtsEmissionStop2 + reason. The reason is either
    /// FtsEmissionUnknown, or FtsEmissionRuleStart + method + FtsEmissionRuleRequires, optionally
    /// followed by FtsEmissionFixReturning.
    /// </summary>
    public const string FtsEmissionUnknown = "способ выпуска кода неизвестен";
    public const string FtsEmissionRuleStart = "способ выпуска «";
    public const string FtsEmissionRuleRequires = "» не подходит для ввода в оборот по декларации на товары.";
    /// <summary>
    /// Leading space: appended right after FtsEmissionRuleRequires.
    /// </summary>
    public const string FtsEmissionFixReturning = " Перемаркированный код вводится в оборот документом возврата в оборот.";
    public const string FtsEmissionStop1 = "Код ";
    public const string FtsEmissionStop2 = " нельзя ввести в оборот через ФТС: ";
    public const string FtsGtdStop = "Не удалось прочитать дату из номера ДТ: вторая часть номера должна быть датой в виде ГГММДД.";
    public const string FtsFootwearDateStop = "Для обуви укажите дату производства.";
    public const string OksmResolveStop1 = "Страна «";
    public const string OksmResolveStop2 = "» не найдена в Общероссийском классификаторе стран мира (ОКСМ) — укажите название страны или 3-значный код цифрами";
    public const string DocNumberLabel = "Номер разрешительного документа";
    public const string DocDateExcInitStop = "Укажите дату разрешительного документа.";
    public const string AcceptTransferDateStop = "Укажите дату таможенного оформления в виде ДД.ММ.ГГГГ.";
    public const string AcceptReleaseOrderTitle = "Номер решения о выпуске";
    public const string AcceptSenderTitle = "Идентификатор отправителя";
    public const string AcceptExporterIdTitle = "Идентификатор экспортёра";
    public const string AcceptExporterNameTitle = "Наименование экспортёра";
    public const string AcceptDocNumberTitle = "Номер документа";
    public const string DocCodesWithoutGtinStop = "В документе есть код маркировки без GTIN.";
    public const string DocCodesMalformedStop = "Код маркировки в документе записан неверно: после (01) нужны 14 цифр GTIN и (21) серийный номер.";
    /// <summary>
    /// Ten digits, unlike the shorter group codes.
    /// </summary>
    public const string TnvedFtsLengthStop = "Код ТН ВЭД должен содержать 10 цифр.";

    // National Catalog card statuses and the "cards not published" stop.
    public const string CardPublished = "опубликована";
    public const string CardModifyInProgress = "на редактировании";
    public const string CardRegistered = "зарегистрирована";
    public const string CardAccepted = "принята";
    public const string CardRejected = "отклонена";
    /// <summary>
    /// Status text for a card whose status is null.
    /// </summary>
    public const string CardNullStatus = "статус не указан";
    /// <summary>
    /// The text is this start, then one "GTIN " + gtin + " — " + status line per card separated by
    /// CodeListWrap, then optionally CodesMoreSuffix with a count, then CodesCardsNotPublishedEnd.
    /// </summary>
    public const string CodesCardsNotPublishedStart = "Карточки Национального каталога не готовы к обороту:\n";
    public const string CodesPrefix = "GTIN ";
    public const string CardProblemStatusSeparator = " — ";
    public const char CodeListWrap = '\n';
    public const string CodesMoreSuffix = "\n...и ещё ";
    public const string CodesCardsNotPublishedEnd = "\nОпубликуйте карточки в Национальном каталоге и повторите отправку.";

    // Marketplace barcodes (MainWindow.cs). Dash also stands for a missing value.
    public const string Dash = "—";
    public const string ErrorTitle = "Штрихкоды маркетплейса";
    public const string MarketplaceNoRowsForTemplate = "Нет товаров для шаблона: загрузите коды маркировки в таблицу.";
    public const string MarketplaceBarcodesSaved = "Штрихкоды маркетплейса сохранены.";
    public const string MarketplaceExcelFilter = "Excel *.xlsx|*.xlsx";
    public const string MarketplaceTemplateFileName = "Штрихкоды маркировки.xlsx";
    public const string MarketplaceTemplateEmpty = "Шаблон сохранён пустым: нет кодов и сохранённых штрихкодов.";
    public const string MarketplaceTemplateErrorTitle = "Шаблон штрихкодов";
    public const string MarketplaceLoadCodesFirst = "Сначала загрузите коды маркировки в таблицу.";
    /// <summary>
    /// Methods rather than consts because the count is embedded, e.g. MarketplaceTemplateSaved(4)
    /// gives "Шаблон сохранён, товаров: 4.".
    /// </summary>
    public static string MarketplaceTemplateSaved(int count) => $"Шаблон сохранён, товаров: {count}.";
    public static string MarketplaceBarcodesImported(int count) => $"Загружено штрихкодов маркетплейса: {count}.";
    public static string MarketplaceBarcodesLoaded(int count) => $"Штрихкоды подставлены в таблицу: {count}.";

    // Sidebar navigation and the ordered-code search.
    public const string NavHide = "Скрыть пункт";
    public const string NavEditMenuItem = "Настроить меню...";
    public const string NavUnavailableForProductGroup = "Раздел недоступен для выбранной товарной группы.";
    public const string OrderedCodeSearchLabel = "Поиск по базе кодов";
    public const string OrderedCodeSearchTooltip = "Часть кода маркировки, GTIN или серийного номера; поиск идёт по сохранённым кодам организации";
    public const string OrderedCodeSearchHint = "От 4 символов: часть кода, GTIN или серийный номер";
    public const string OrderedCodeSearchAddAll = "Добавить в таблицу";
    public const string OrderedCodeSearchAddToTableTooltip = "Добавить выбранные коды в таблицу (или двойной щелчок по строке)";

    // WB FBS sending.
    public const string DocumentAlreadySent = "Документ уже отправлялся: повторная отправка заблокирована.";
    public const string WaybillChanged = "Накладная сменилась: отправка остановлена.";
    public const string WaybillChangedDuringCheck = "Накладная сменилась во время проверки кодов: отправка остановлена.";
    public const string CheckStaleThreeTimes = "Проверка кодов трижды устарела до отправки: отправка остановлена.";
    public const string WaybillChangedBeforeSend = "Накладная сменилась перед отправкой: документ не отправлен.";
    public const string NoDocumentIdReturned = "Честный знак не вернул номер документа.";
    public const string SentDocumentPrefix = "Отправлено, документ ";
    public const string RowPrefix = "Строка ";
    public const string RowReasonSeparator = ": ";
    public const string DocumentNotSentSuffix = ". Документ не отправлен.";
    public const string RowAlreadySent = "Строка уже отправлялась: повторная отправка заблокирована.";

    // WB FBS preferences: one JSON file per contour and INN; contours as EnvironmentMode.CacheScope.
    public const string SandboxScope = "sandbox";
    public const string ProductionScope = "prod";
    public const string InvalidInnOrScope = "Настройки WB FBS: неверный ИНН или контур.";
    public const string PreferencesFolder = "WbFbs";
    public const string ScopeInnSeparator = "-";
    public const string JsonExtension = ".json";
    /// <summary>
    /// "D" formats a GUID as 32 hex digits in hyphenated groups, the same shape FiasMustBeGuid
    /// shows the user.
    /// </summary>
    public const string FiasGuidFormat = "D";
    public const string StoredFiasCorrupt = "Сохранённый код ФИАС повреждён.";
    public const string FiasMustBeGuid = "Код ФИАС должен быть GUID вида xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.";
    public const string TempNameSeparator = ".";
    /// <summary>
    /// "N" formats a GUID as 32 hex digits with no hyphens, giving temporary names like name + "."
    /// + guid + ".tmp".
    /// </summary>
    public const string TempGuidFormat = "N";
    public const string TempExtension = ".tmp";

    /// <summary>Выбор кодов из сохранённых (PoolCodePicker).</summary>
    internal static class PoolPicker
    {
        public static string PoolPickerButtonStyleKey() => "SecondaryButton";
        public static string PoolPickerIconKey() => "BarcodeIcon";
        public static string PoolPickerTooltip() => "Выбрать коды из сохранённых в базе";
        public static string PoolPickerTitle() => "Сохранённые коды";
        public static string PoolPickerOrdersTitle() => "Коды из заказов";
        public static string PoolPickerNoOrganisation() => "Подключитесь к кабинету: сохранённые коды хранятся по ИНН организации.";
        public static string PoolPickerLoadError() => "Не удалось прочитать сохранённые коды: ";
        public static string PoolPickerNoOrders() => "Нет выданных кодов для этого вида товара.";
        public static string PoolPickerEmpty() => "В базе нет сохранённых кодов.";

        // Code statuses as CodePoolStore stores them, and their names in the picker.
        public static string StatusRemain() => "AVAILABLE";
        public static string StatusPrinted() => "PRINTED";
        public static string StatusApplied() => "APPLIED";
        public static string StatusIntroduced() => "INTRODUCED";
        /// <summary>
        /// The display names are also the values of T's status filter, which compares them with
        /// PoolCodePicker.StatusName.
        /// </summary>
        public static string StatusRemainName() => "Свободен";
        public static string StatusPrintedName() => "Напечатан";
        public static string StatusAppliedName() => "Нанесён";
        public static string StatusIntroducedName() => "Введён в оборот";
    }
}
