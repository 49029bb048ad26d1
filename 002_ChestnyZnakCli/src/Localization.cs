namespace ChestnyZnakCli;

/// <summary>
/// Texts of the main window's connect, catalog and SUZ-ids parts. <see cref="Text"/> gives a text
/// of the hidden string table (j.daltedor) or of <see cref="LocalizationData.app"/> as it is shown.
/// </summary>
public static class Localization
{
    public static string Text(string? text) => text ?? "";

    // The SUZ catalog picker (SuzCatalogPickerWindow): the lookup mode's title, button and hint,
    // the status filter's items (in the order its switch reads them), and its messages.
    public const string RuCatalogProductSearch = "Поиск товара в национальном каталоге";
    public const string RuSelectProduct = "Выберите товар";
    public const string RuSingleProductLookupHint = "Выберите одну строку и нажмите «Выберите товар».";
    public const string RuStatusAll = "Все статусы";
    public const string RuFilterInTurnover = "В обороте";
    public const string RuStatusInactive = "Выведен из оборота";
    public const string RuFilterOutOfCirculation = "Выведен из оборота для производственных целей";
    public const string RuListLoadOtherOwner = "Список товаров уже загружается в другом окне. Дождитесь окончания загрузки.";
    public const string RuCatalogPeriodError = "Дата начала периода позже даты его окончания.";
    public const string RuProductsLoadError = "Ошибка загрузки товаров";
    public const string RuCardsCheckRunning = "Проверяю карточки выбранных товаров…";
    public const string RuCardCheckError = "Проверка карточек товаров";
    /// <summary>The row key of a product without a catalog id, before its GTIN (ids go under "id:").</summary>
    public const string RuCatalogProductFallback = "gtin:";
}

public static class LocalizationData
{
    /// <summary>The main window's texts that the hidden string table does not hold.</summary>
    public static class app
    {
        public const string ConnectAndChooseGroupFirst = "Сначала подключитесь к организации и выберите товарную группу.";
        /// <summary>The operation the introduction window opens with.</summary>
        public static string IntroductionOperation => Api.LkLoad;
        public const string DocumentCreatedPrefix = "Создан документ: ";
        /// <summary>The product group combo's DisplayMemberPath.</summary>
        public const string ProductGroupDisplayPath = nameof(ProductGroupItem.DisplayName);
        public const string AvailableGroupsPrefix = "Доступно товарных групп: ";
        public const string LockedGroupsPrefix = "; приостановлены: ";
        public const string Period = ".";
    }
}
