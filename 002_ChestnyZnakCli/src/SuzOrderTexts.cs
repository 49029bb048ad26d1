namespace ChestnyZnakCli;

/// <summary>Тексты создания заказа кодов в СУЗ и списка заказов (SuzOrderWindow).</summary>
internal static class SuzOrderTexts
{
    // Checks before the order is sent.
    public const string GridEditFailed = "Не удалось сохранить изменения в таблице состава заказа. Исправьте значение в ячейке и повторите.";
    public const string NoOrderRows = "Добавьте в заказ хотя бы одну позицию.";
    public const string NoCodeTemplate = "Для выбранной товарной группы в справочнике СУЗ нет шаблона кодов маркировки.";
    /// <summary>
    /// Joined as "Состав заказа делится на 5 заказов СУЗ, а за один раз можно создать не больше 3.
    /// Уменьшите состав заказа.".
    /// </summary>
    public const string TooManyOrdersPrefix = "Состав заказа делится на ";
    public const string TooManyOrdersMiddle = " заказов СУЗ, а за один раз можно создать не больше ";
    public const string TooManyOrdersSuffix = ". Уменьшите состав заказа.";
    public const string CodeTypeUnavailablePrefix = "Тип кодов «";
    public const string CodeTypeUnavailableSuffix = "» недоступен для выбранной товарной группы.";
    /// <summary>
    /// Joined as "Количество кодов для GTIN &lt;gtin&gt; должно быть от 1 до &lt;max&gt;.".
    /// </summary>
    public const string QuantityRangePrefix = "Количество кодов для GTIN ";
    public const string QuantityRangeMiddle = " должно быть от 1 до ";
    public const string QuantityRangeSuffix = ".";
    // The group whose orders carry one fixed release method instead of the chosen one, and that
    // method (shown as its own name).
    public const string FixedReleaseGroup = SuzReference.SpiritsGroup;
    public const string FixedReleaseMethod = CisWithdrawMarksRequest.ReleaseIntroduction;
    public const string ChooseReleaseMethod = "Выберите способ выпуска товаров в оборот.";
    public const string ReleaseAggregationPrefix = "Способ выпуска «";
    public const string ReleaseAggregationSuffix = "» нельзя выбрать для заказа кодов коробов и штучных кодов агрегации.";
    public const string ReleaseMethodUnavailable = "Выбранный способ выпуска недоступен для этой товарной группы.";
    public const string CheckingCatalogCards = "Проверяю карточки товаров в Национальном каталоге…";
    public const string ReapplyAggregationPrefix = "Для способа выпуска «";
    public const string ReapplyAggregationSuffix = "» в заказе не может быть коробов и штучных кодов агрегации.";
    // The group whose order lines must name their card in the National Catalog.
    public const string CardIdRequiredGroup = SuzReference.SpiritsGroup;
    public const string MissingCardIdPrefix = "Для GTIN ";
    public const string MissingCardIdSuffix = " не указан идентификатор карточки в Национальном каталоге.";

    // Confirmation.
    public const string ConfirmQuestion = "Создать заказ кодов маркировки в СУЗ?";
    public const string ConfirmRowsPrefix = "Позиций: ";
    public const string ConfirmTotalPrefix = "Всего кодов: ";
    public const string ConfirmSplitPrefix = "По ограничениям СУЗ заказ будет разделён на отдельные заказы: ";
    /// <summary>
    /// Joins the confirmation parts into separate sentences.
    /// </summary>
    public const string SentenceSeparator = ". ";
    public const string ConfirmSingleOrder = " (один заказ СУЗ)";
    public const string ConfirmContinue = "Коды будут заказаны в СУЗ. Продолжить?";
    public const string ConfirmTitle = "Создание заказа";

    // Progress and results.
    public const string CreatingPartPrefix = "Создаю заказ СУЗ ";
    public const string CreatingPartOf = " из ";
    public const string Ellipsis = "…";
    public const string CreatingOrder = "Создаю заказ СУЗ…";
    public const string ProgressOf = " из ";
    public const string NoOrderIdReturned = "СУЗ не вернула номер созданного заказа.";
    public const string OrderCreatedPrefix = "Заказ создан: ";
    /// <summary>
    /// Joined as "Создано 3 заказа(ов) СУЗ.".
    /// </summary>
    public const string CreatedCountPrefix = "Создано ";
    public const string CreatedCountSuffix = " заказа(ов) СУЗ.";
    public const string RefreshFailedPrefix = "Заказы созданы, но список заказов не обновился: ";
    public const string RefreshFailedSuffix = " Обновите список позже.";
    public const string OrderCodesTitle = "Заказ кодов";
    public const string OrderCreatedNumberPrefix = "Заказ кодов создан. Номер заказа: ";
    public const string OrderedCodesPrefix = "Заказано кодов: ";
    public const string OrderedCodesCreatedMiddle = ". Создано ";
    public const string GoToSetFormationQuestion = "В заказе есть наборы. Перейти к формированию наборов?";
    public const string SetFormationTitle = "Формирование наборов";
    public const string MainWindowNotFound = "Главное окно программы не найдено.";
    public const string OrderErrorTitle = "Заказ кодов СУЗ";
    /// <summary>
    /// Prefix + count + suffix, e.g. "Создано заказов СУЗ: 2 — столько частей было в заявке; …".
    /// </summary>
    public const string SplitCreatedPrefix = "Создано заказов СУЗ: ";
    public const string SplitCreatedSuffix = " — столько частей было в заявке; созданные части собраны в одну карточку.";
    public const string OrderCreated = "Заказ создан.";

    // Order list.
    public const string LoadingOrders = "Загружаю список заказов…";
    public const string Done = "Готово.";
    // Separates the organisation and the OMS in the key of split orders.
    public const string ScopeSeparator = "|";
    public const string NotSpecified = "не указан";
    // Status of a split request whose parts are in different statuses.
    public const string MixedPartStatuses = "Части в разных статусах";
}
