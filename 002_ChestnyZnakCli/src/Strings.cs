namespace ChestnyZnakCli;

/// <summary>Тексты и значения главного окна, мастера документов, отправки WB FBS и выбора кодов из базы.</summary>
internal static class Strings
{
    // National Catalog lookup for the codes table (MainWindow.CatalogInfo).
    public const string Uoz = "В выбранных строках нет GTIN: сведения из Национального каталога запросить не по чему.";
    public const string Gyx = "Национальный каталог";
    public const string Uya = "Запрашиваю карточки Национального каталога: GTIN ";
    public const string Uzg = "...";
    public const string Uzh = "Загрузка сведений из Национального каталога...";
    public const string Uzl = "Национальный каталог: обработано GTIN ";
    public const string Uzm = " из ";
    public const string Uzn = "...";
    public const string Uzo = "Повторный запрос по GTIN без карточки: ";
    public const string Uzp = "...";
    public const string Pax = "Запрос к Национальному каталогу отменён.";
    public const string Vh = "Карточки найдены: ";
    public const string Vi = " GTIN. Заполнено строк: ";
    public const string Vj = ".";
    public const string Vk = "\n\nУже полученные карточки применены к таблице.";
    public const string Vl = "Ошибка Национального каталога";

    // Catalog attribute names, looked up by name in the card.
    public const string Uzq = "Артикул";
    public const string Uzr = "Модель";
    public const string Uzs = "Состав";
    public const string Uzu = "Материал верха";
    public const string Uzv = "Материал изделия";
    public const string Uzw = "Цвет";
    public const string Uzx = "Цвет изделия";
    public const string Uzy = "Вид товара";
    public const string Uzz = "Вид изделия";
    public const string Va = "Целевой пол";
    public const string Vb = "Страна производства";
    public const string Vc = "Страна изготовления";
    public const string Ve = "Тип срока годности";
    public const string Vf = "Сертификат соответствия";
    public const string Vg = "Декларация о соответствии";
    // Stored when the card gives no shelf life, so the column counts as filled.
    public const string Vd = "не указан";

    // Column layout key of the codes table, the same as in MainWindow.State.
    public const string Vm = "results:main";
    public const string Vn = "";

    // GTIN and code files.
    public const string Lih = "Файлы Excel, CSV и TXT (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt|Все файлы (*.*)|*.*";
    public static readonly string[] Aagc = [".xlsx", ".csv", ".txt"];
    public const string Lii = "Выберите файлы с GTIN";
    public const string Liv = "Выберите файлы с кодами маркировки";
    public const string Zsv = "GTIN: ";
    public const char Lal = ';';
    public const string Lij = "Читаю файлы: 0 из ";
    public const string Lik = "Читаю файлы: ";
    public const string Lil = " из ";
    public const string Ivj = "...";
    public const string Lim = "Ни в одном файле не найдено GTIN.\n\n";
    public static readonly string Lin = Environment.NewLine;
    public const string Lio = "Загрузка GTIN";
    public const string Lip = "Файлов: ";
    public const string Liq = ". Загружено GTIN: ";
    public const string Lir = ". Ошибок: ";
    public const string Lis = ".";
    public const string Lit = "Ошибки чтения файлов с GTIN";
    public const string Liu = "Ошибка чтения файла";
    public const string Sph = "В буфере обмена нет текста с кодами маркировки.";
    public const string Spi = "Вставка кодов";
    public const string Aagd = "Среди перетащенных файлов нет поддерживаемых: нужны файлы .xlsx, .csv или .txt.";
    public const string Aage = "Загрузка кодов";

    // Document wizard: information change, import through customs (FTS), acceptance of goods.
    // Emission types and package types are True API values, compared with the upper-cased code info.
    public const string CodeEmissionProduction = "FOREIGN";
    public const string CodeEmissionReintroduced = "REMARK";
    public const string PackagingAggregation = "ATK";
    public const string PackagingBox = "BOX";
    public const string PackagingOperator = "GROUP";
    // Permit kinds compared with the wizard's permit combo value: documents taken from the
    // catalog card, and no document at all.
    public const string AitP = "card";
    public const string RuleOnly = "none";
    // True API product group codes.
    public const string GroupFootwear = "shoes";
    public const string GroupFish = "seafood";
    public const string GroupUhtOlivePet = "vegetableoil";
    // A marking code in machine form starts with AI 01, 14 GTIN digits, then AI 21.
    public const string CodePrefixOld = "01";
    public const string CodeGtinSerialSeparator = "21";
    public const string AcceptCommerceFiasValue = "false";

    public const string FtsEmissionUnknown = "способ выпуска кода неизвестен";
    public const string FtsEmissionRuleStart = "способ выпуска «";
    public const string FtsEmissionRuleRequires = "» не подходит для ввода в оборот по декларации на товары.";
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
    public const string TnvedFtsLengthStop = "Код ТН ВЭД должен содержать 10 цифр.";

    // National Catalog card statuses and the "cards not published" stop.
    public const string CardPublished = "опубликована";
    public const string CardModifyInProgress = "на редактировании";
    public const string CardRegistered = "зарегистрирована";
    public const string CardAccepted = "принята";
    public const string CardRejected = "отклонена";
    public const string CardNullStatus = "статус не указан";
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
    public const string gvt = "Документ уже отправлялся: повторная отправка заблокирована.";
    public const string gvu = "Накладная сменилась: отправка остановлена.";
    public const string gvv = "Накладная сменилась во время проверки кодов: отправка остановлена.";
    public const string gvw = "Проверка кодов трижды устарела до отправки: отправка остановлена.";
    public const string gvx = "Накладная сменилась перед отправкой: документ не отправлен.";
    public const string gvy = "Честный знак не вернул номер документа.";
    public const string gvz = "Отправлено, документ ";
    public const string gwa = "Строка ";
    public const string gwb = ": ";
    public const string gwp = ". Документ не отправлен.";
    public const string gwc = "Строка уже отправлялась: повторная отправка заблокирована.";

    // WB FBS preferences: one JSON file per contour and INN; contours as EnvironmentMode.CacheScope.
    public const string gwd = "sandbox";
    public const string gwe = "prod";
    public const string gwf = "Настройки WB FBS: неверный ИНН или контур.";
    public const string gwg = "WbFbs";
    public const string gwh = "-";
    public const string gwi = ".json";
    public const string gwj = "D";
    public const string gwk = "Сохранённый код ФИАС повреждён.";
    public const string gwl = "Код ФИАС должен быть GUID вида xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.";
    public const string gwm = ".";
    public const string gwn = "N";
    public const string gwo = ".tmp";

    /// <summary>Выбор кодов из сохранённых (PoolCodePicker).</summary>
    internal static class C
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
        public static string StatusRemainName() => "Свободен";
        public static string StatusPrintedName() => "Напечатан";
        public static string StatusAppliedName() => "Нанесён";
        public static string StatusIntroducedName() => "Введён в оборот";
    }
}
