namespace ChestnyZnakCli;

/// <summary>Тексты фильтров статуса и просмотра карточки Национального каталога.</summary>
internal static class NationalCatalogWindowText
{
    // Status filter choices (CatalogStatusOption).
    public const string AllStatuses = "Все статусы";
    public const string ActiveStatus = "Опубликованные";
    public const string DraftStatus = "Черновики";
    public const string RejectedStatus = "Отклонённые";
    public const string ReviewingStatus = "На модерации";
    public const string NotModeratedStatus = "Не отправлены на модерацию";
    public const string InactiveStatus = "Неактивные";
    public const string AllDetailedStatuses = "Все детальные статусы";
    public const string DeletedStatus = "Удалённые";

    // The card's preview.
    public const string Title = "Национальный каталог";
    public const string ChooseCardBeforeOpen = "Выберите в списке карточку с GTIN.";
    public const string OpeningSelectedCard = "Открываем карточку…";
    public const string ApiReturnedNoCardForGtin = "Национальный каталог не вернул карточку по этому GTIN.";
    public const string GtinLabel = "GTIN:";
    public const string GoodIdLabel = "ID товара:";
    public const string ProductLabel = "Товар:";
    public const string StatusLabel = "Статус:";
    /// <summary>Nothing: an attribute without a value type gets no suffix, and the status line is cleared.</summary>
    public const string Empty = "";
    public const string ValueTypePrefix = " ";
    public const string CardPrefix = "Карточка ";
    public const string CannotOpenCard = "Не удалось открыть карточку.";
}
