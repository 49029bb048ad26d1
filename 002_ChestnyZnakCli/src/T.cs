namespace ChestnyZnakCli;

/// <summary>Texts of the code pool picker (<see cref="PoolCodePickerWindow"/>).</summary>
internal static class T
{
    public const string CommonOk = "ОК";
    public const string CommonCancel = "Отмена";
    public const string PoolPickOrdersTitle = "Коды из заказов";
    public const string PoolPickStock = "Коды из сохранённых";
    public const string PoolIntroduceFromOrdersTitle = "Ввод в оборот кодов из заказов";
    public const string PoolIntroduceFromOrdersHint = "Отметьте группы кодов из заказов СУЗ, которые нужно ввести в оборот.";
    public const string PoolPickHint = "Отметьте группы кодов и при необходимости укажите, сколько кодов взять из каждой.";
    public const string PoolFilterAll = "Все товарные группы";
    public const string PoolStatusAll = "Все статусы";
    // The status filter compares these with PoolCodePicker.StatusName, so they are its names.
    public static string PoolStatusFresh => Strings.PoolPicker.StatusRemainName();
    public static string PoolStatusPrint => Strings.PoolPicker.StatusPrintedName();
    public static string PoolStatusApply => Strings.PoolPicker.StatusAppliedName();
    public static string PoolStatusIntroduced => Strings.PoolPicker.StatusIntroducedName();
    /// <summary>
    /// The 4-character minimum matches OrderedCodeSearchHint.
    /// </summary>
    public const string PoolSearchTip = "GTIN, номер заказа или от 4 символов кода";
    public const string FilterSearchLabel = "Поиск:";
    public const string PoolColTake = "Взять";
    public const string PoolColStatus = "Статус";
    public const string ProdCol = "Товарная группа";
    public const string PoolColGtin = "GTIN";
    public const string PoolColDate = "Получены";
    public const string PoolColOrderId = "Заказ";
    public const string PoolColAvailable = "Доступно";
    public const string PoolColTakeCount = "Сколько взять";
    public const string PoolPickEmpty = "Из отмеченных групп не удалось взять ни одного кода.";
    /// <summary>
    /// Prefix for the chosen group count, e.g. "Выбрано групп: 3".
    /// </summary>
    public const string PoolPickChosen = "Выбрано групп: ";
    public const string PoolPickGroups = "Групп: ";
    public const string ImportOf = "из ";
    public const string EllipsisPrefix = "…";
}
