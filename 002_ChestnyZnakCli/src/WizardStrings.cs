/*
 * Holds the fixed Russian texts the UPD wizard shows while it looks up a buyer by INN and while it
 * loads marking codes from files, the saved codes or a pasted list.
 */
namespace ChestnyZnakCli;

/// <summary>Texts of the UPD wizard's buyer search and code loading (EdoDocumentWizardWindow.Parties.cs).</summary>
internal static class WizardStrings
{
    // Buyer search.
    public const string NeedInnTenOrTwelve = "Введите ИНН покупателя: 10 цифр для организации или 12 цифр для ИП.";
    public const string NoInn = "Нет ИНН";
    public const string NoBuyerAddress = "Адрес ИП в открытых реестрах не публикуется. Введите адрес покупателя вручную: он нужен для УПД.";
    public const string NoOrganization = "Адрес не найден";
    public const string NoBuyer = "Покупатель не найден";
    public const string Error = "Не удалось найти покупателя.";

    // Codes from a file, the saved codes and the pasted list.
    public const string ExcelCodesFilter = "Файлы с кодами (*.xlsx, *.txt, *.csv)|*.xlsx;*.txt;*.csv|Все файлы|*.*";
    public const string ChooseCodesFile = "Выберите файлы с кодами маркировки";
    public const string CodesError = "Коды не загружены.";
    public const string ReadError = "Ошибка чтения файла";
    public const string PoolTitle = "Коды из сохранённых";
    public const string PasteError = "Ошибка добавления кодов";
    /// <summary>
    /// Ends in a colon and a space, so text joined after it continues the same sentence;
    /// CodesForbiddenSuffix is a whole sentence of its own.
    /// </summary>
    public const string CodesForbiddenPrefix = "Честный ЗНАК отказал в проверке кодов: ";
    public const string CodesForbiddenSuffix = "Проверьте товарную группу и права организации в личном кабинете.";
}
