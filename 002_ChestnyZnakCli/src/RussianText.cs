/*
 * Russian progress, counter, filter-label and clipboard texts for the National Catalog card list,
 * held as constants in one nested class; several are fragments that start or end with a space,
 * colon or bracket rather than being full sentences.
 */
namespace ChestnyZnakCli;

/// <summary>Тексты списка карточек Национального каталога (загрузка справочника, счётчики, фильтры).</summary>
internal static class RussianText
{
    internal static class Text
    {
        // Loading the card list and the full cards.
        public const string AppCatalogLoadingProductList = "Загружаем список карточек Национального каталога…";
        public const string AppCatalogProductListLoaded = "Список карточек загружен.";
        public const string AppCatalogLoadNoGtinCards = "В показанных строках нет карточек с GTIN.";
        /// <summary>
        /// Both progress texts end in a colon and a space, so a number put after either one is set
        /// off from the colon.
        /// </summary>
        public const string AppCatalogLoadingProductCardsProgress = "Загружаем полные карточки: ";
        public const string AppCatalogLoadingProductCardsCountProgress = "Загружено полных карточек: ";
        /// <summary>
        /// Starts with a space, so it reads as a continuation of the text before it.
        /// </summary>
        public const string AppCatalogRetailNumberingHint = " GTIN…";
        public const string AppCatalogProductCardsLoadedFormat = "Полные карточки загружены: ";
        /// <summary>
        /// Starts with a period and a space, so it closes the sentence before it and begins a new
        /// one.
        /// </summary>
        public const string AppCatalogChangesListStillFromSuz = ". Список карточек по-прежнему берётся из справочника СУЗ.";
        public const string AppCatalogLoadCancelled = "Загрузка отменена.";
        public const string AppCatalogLoadError = "Ошибка загрузки: ";
        public const string AppCatalogLoadCacheSaveError = "Не удалось сохранить кэш карточек: ";
        public const string AppCatalogDownloadInProgress = "Справочник карточек уже загружается. Дождитесь окончания загрузки.";
        /// <summary>
        /// The prefix ends in a space and the suffix is a lone period, so with a count of 42
        /// between them the line reads "Строк в справочнике: 42.".
        /// </summary>
        public const string AppCatalogRowsCountPrefix = "Строк в справочнике: ";
        public const string AppCatalogRowsCountSuffix = ".";

        /// <summary>
        /// The card grid's saved columns: the same key as the column chooser saves them under, so
        /// what the user chooses is restored.
        /// </summary>
        public static string AppCatalogCardsColumnsLayoutKey => j.daltedor.wfd();

        // Counters of the grid, the bulk buttons and the quick filters.
        public const string AppCatalogNoCardsLoadedYet = "Карточки ещё не загружены.";
        /// <summary>
        /// With a shown count and a total around the middle text, the pair reads "Показано: 5 из
        /// 12".
        /// </summary>
        public const string AppCatalogShownInGridPrefix = "Показано: ";
        public const string AppCatalogShownInGridMiddle = " из ";
        /// <summary>
        /// Both button texts open a bracket, and one closing-bracket constant follows them.
        /// </summary>
        public const string AppCatalogModerateVisibleCandidates = "На модерацию (";
        public const string AppCatalogSignVisibleCandidates = "Подписать (";
        public const string AppCatalogModeratePostfix = ")";
        /// <summary>
        /// Every quick-filter label ends in a colon and a space, ready for its count.
        /// </summary>
        public const string AppCatalogQuickAllWithCount = "Все: ";
        public const string AppCatalogQuickPublished = "Опубликованные: ";
        public const string AppCatalogQuickDraft = "Черновики: ";
        public const string AppCatalogQuickNotSigned = "Не подписаны: ";
        public const string AppCatalogQuickModeration = "На модерации: ";
        public const string AppCatalogQuickErrors = "С ошибками: ";
        public const string AppCatalogLastLoadPrefix = "Последняя загрузка: ";

        // Copying a TN VED code or a GTIN.
        public const string AppCatalogEnterVisibleTnvedDigitsBeforeCheck = "Введите код ТН ВЭД цифрами, затем повторите проверку.";
        public const string AppCatalogTnvedClipboardError = "Не удалось скопировать код ТН ВЭД: буфер обмена занят другой программой.";
        public const string AppCatalogTnvedCopyPrefix = "Код ТН ВЭД ";
        /// <summary>
        /// With a code between the prefix and this suffix, the message reads "Код ТН ВЭД 6403990000
        /// скопирован: …".
        /// </summary>
        public const string AppCatalogTnvedCopySuffix = " скопирован: вставьте его в поле проверки на сайте.";
        public const string AppCatalogCatalogCopiedGtinPrefix = "GTIN ";
        public const string AppCatalogCatalogCopiedGtinSuffix = " скопирован в буфер обмена.";
    }
}
