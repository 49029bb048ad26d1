namespace ChestnyZnakCli;

/// <summary>Тексты главного окна, окна кодов строки ЭДО и быстрых фильтров Национального каталога.</summary>
internal static class AppText
{
    // Certificates and the document archive.
    public static string ArchiveWarningCaption() => "Архив документов";
    public static string CertificatesLoading() => "Загрузка сертификатов...";
    public static string CertificateRefreshErrorContext() => "Обновление списка сертификатов";
    public static string CertificateRefreshErrorPrefix() => "Не удалось прочитать сертификаты: ";
    public static string CertificateRefreshErrorSuffix() => ". Нажмите «Обновить», чтобы повторить.";
    public static string SelectedCertificateMissing() => "Выбранный сертификат больше не найден в хранилище.";
    public static string CertificatesFoundPrefix() => "Найдено сертификатов: ";
    public static string CertificatesFoundSuffix() => ".";
    public static string NoCertificatesFound() => "Сертификаты не найдены. Подключите носитель с ключом и нажмите «Обновить».";

    // "--open-tab key environment INN group", as MainWindow.WorkspaceTabs starts a new window.
    public static string OpenTabArgument() => "--open-tab";
    public static string SandboxEnvironment() => "sandbox";
    public static string ProductionEnvironment() => "production";
    // The tab key of the embedded overlay, which shows the utilisation receipt.
    public static string UtilisationTabArgument() => "catalog.editor";
    public static string OpenTabContextMismatch() => "Вкладка не открыта: кабинет, контур или товарная группа отличаются от исходного окна.";

    public static string NoText() => "";
    public static string AllHistoryUnavailable() => "Сначала подключитесь к кабинету и загрузите коды в таблицу.";
    public static string AllHistoryCaption() => "История кодов";
    public static string CodesPreservedPrefix() => "Организация или товарная группа сменились. Коды оставлены в таблице: ";
    public static string CountFormat() => "N0";
    public static string CodesPreservedSuffix() => ". Запросите сведения заново.";

    // Codes of a UPD line (EdoProductCodesWindow).
    public const string EDO_CODES_TITLE = "Коды маркировки строки";
    public const string STATUS_ATTENTION_TITLE = "Внимание";
    public const string RESULT_NOT_CHECKED = "не проверен";
    public const string RESULT_NO_ANSWER = "нет ответа";
    public const string CODES_NO_CODES_TO_CHECK = "Выберите код для проверки.";
    public const string CODES_SELECT_ONE_TO_REPLACE = "Выберите код, который нужно заменить.";
    public const string CODES_ENTER_REPLACEMENT = "Введите или отсканируйте новый код маркировки.";
    public const string CODES_REPLACEMENT_SAME = "Новый код совпадает с заменяемым.";
    public const string CODES_SELECT_ONE_TO_DELETE = "Выберите код, который нужно удалить.";

    // National Catalog card status kinds counted by the quick filters; the same vocabulary as the
    // CatalogStatusOption codes that the status filter compares with StatusKind.
    public const string AppCatalogPublishedStatus = "active";
    public const string AppCatalogDraftStatus = "draft";
    public const string AppCatalogModerationStatus = "reviewing";
    public const string AppCatalogErrorStatus = "rejected";
    public const string AppCatalogSignRequiredStatus = "not_moderated";
}
