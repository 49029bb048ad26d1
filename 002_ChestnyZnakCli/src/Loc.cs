/*
 * Russian captions and message pieces for the main window's licensing section, kept as constants.
 * Several are fragments with leading or trailing spaces, to be joined with a day count, a date, an
 * amount or a button caption into one sentence.
 */
namespace ChestnyZnakCli;

/// <summary>Тексты раздела «Лицензия» главного окна: состояние, напоминание о сроке, покупка и поддержка.</summary>
internal static class Loc
{
    public const string ChestnyZnakCliMainWindowLicensing = "";
    public const string EmDash = "—";
    // Joins a sentence to the next one, and a file name to its temporary suffix.
    public const string PString3d96fd6b341ed5702 = ".";
    public const string Sr6jd1 = " ";
    /// <summary>
    /// A file dialog filter: the shown description and the pattern are separated by a pipe, so the
    /// dialog lists only .xlsx workbooks.
    /// </summary>
    public const string FilterExcel = "Книга Excel (*.xlsx)|*.xlsx";
    public const string TempExtension = ".tmp";
    // Resource key of the ordinary text colour.
    public const string ForegroundColorBrush = "TextPrimaryBrush";

    // Reminder that the licence runs out within seven days.
    public const string Lexpirybanners1 = "Пробный период скоро закончится";
    public const string Lexpirybanners2 = "Срок лицензии скоро закончится";
    /// <summary>
    /// The one-day form keeps its own wording; for more days the count goes between "Осталось " and
    /// " дн. — до ", e.g. 3 gives "Осталось 3 дн. — до " followed by the end date and the closing
    /// sentence.
    /// </summary>
    public const string Lexpirybanners3 = "Остался 1 день — до ";
    public const string Lexpirybanners4 = ". Продлите лицензию, чтобы работа не прервалась.";
    public const string Lexpirybanners5 = "Осталось ";
    public const string Lexpirybanners6 = " дн. — до ";
    public const string Lexpirybanners7 = ". Продлите лицензию, чтобы работа не прервалась.";
    /// <summary>
    /// A complete sentence with no date or count to insert.
    /// </summary>
    public const string Lexpirybanners10 = "Срок лицензии заканчивается сегодня. Продлите лицензию, чтобы работа не прервалась.";

    // The licence's state, type and holder.
    public const string _3faed9f06a89839f = "Действует";
    public const string _3b4c0bdcc139f6b3 = "Не активирована";
    public const string Ldialogtypes6 = "Отключена";
    public const string _491f2d01be3d38cf = "Срок истёк";
    public const string _94f9810c10e682ac = "Нужна проверка онлайн";
    public const string Lstatetext5 = "Файлы изменены";
    public const string Lmessages8 = "Недействительна";
    public const string Ledittypestates11 = "Пробная";
    public const string Ledittypestates6 = "Полная";
    public const string BannerPersonalAccount = "Лицевой счёт ";
    public const string _915524121fa0ffeb = "Этот компьютер";
    /// <summary>
    /// Ends in a space so the licence number can follow it directly.
    /// </summary>
    public const string LColumnProjectColumnTitles9 = "Номер лицензии: ";

    // What to do, after the state's message.
    public const string PleaseContactModified = "Переустановите программу или обратитесь в поддержку.";
    public const string PleaseContactExpired = "Продлите лицензию или обратитесь в поддержку.";
    public const string PleaseContactOffline = "Подключитесь к интернету, проверьте дату и время на компьютере и обновите лицензию.";
    public const string PleaseContactRevoked = "Лицензия отозвана: обратитесь в поддержку.";

    // Key, refresh and support.
    public const string _3982b367455ec941 = "Введите лицензионный ключ.";
    public const string ChestnyZnakCliMainWindowLicensing2 = "Связываемся с сервером лицензий…";
    public const string ChestnyZnakCliMainWindowLicensing3 = "Укажите корректный e-mail для ответа или оставьте поле пустым.";
    public const string ChestnyZnakCliMainWindowLicensing5 = "Сведения для поддержки скопированы в буфер обмена.";
    /// <summary>
    /// Opens the support text; each later field starts with a line break, so the copied text has
    /// one field per line.
    /// </summary>
    public const string SupportDevice = "Устройство: ";
    public const string SupportState = "\nСостояние: ";
    public const string SupportLicense = "\nЛицензия: ";
    public const string SupportReply = "\nАдрес для ответа: ";
    public const string SupportNoReply = "не указан";
    public const string SupportExpires = "\nДействует до: ";
    public const string SupportTransfer = "\nПеренос на другой компьютер: ";
    /// <summary>
    /// One of the two values shown after the transfer field: used or still available.
    /// </summary>
    public const string SupportTransferUsed = "использован";
    public const string SupportTransferFree = "доступен";

    // Purchase: terms, bank invoice, online payment.
    public const string Lmainwindowlicensing2 = "Оплата по счёту для организаций сейчас недоступна.";
    public const string Lmainwindowlicensing3 = "Тарифы сейчас недоступны.";
    /// <summary>
    /// Starts with a space so it can be appended to an unavailability message and followed by the
    /// support contact.
    /// </summary>
    public const string Orsmessages5 = " Обратитесь в поддержку: ";
    public const string Ldemogatetext3 = "Нет связи с сервером лицензий.";
    public const string Lmainwindowlicensing4 = "Не удалось загрузить тарифы.";
    /// <summary>
    /// Opens a guillemet that the next constant closes, with a button caption between them, e.g. «
    /// Повторите попытку кнопкой «Купить».».
    /// </summary>
    public const string Lmainwindowlicensing5 = " Повторите попытку кнопкой «";
    public const string Py4h96752zjt5 = "».";
    public const string Lmainwindowlicensing6 = "Счёт сохранён. После его оплаты лицензия будет выдана автоматически.";
    public const string Lmainwindowlicensing7 = "Страница оплаты открыта в браузере. После оплаты лицензия будет выдана автоматически.";
    public const string ChestnyZnakCliMainWindowLicensing6 = "Не удалось открыть страницу оплаты.";
    public const string Lmainwindowlicensing8 = "Не удалось проверить оплату. Повторим проверку через 2 минуты.";
    public const string Lmainwindowlicensing9 = "Купить";
    public const string Lmainwindowlicensing10 = "Счёт уже выставлен: дождитесь его оплаты.";
    /// <summary>
    /// The invoice amount goes between this and the rouble sign that opens the next constant.
    /// </summary>
    public const string Lmainwindowlicensing11 = "Ожидаем оплату счёта на ";
    public const string Lmainwindowlicensing19 = " ₽. Лицензия будет выдана после поступления оплаты.";
    public const string Lmainwindowlicensing12 = "Оформить заново";
    /// <summary>
    /// Term labels: one or two years as whole words; other terms are a number followed by " мес.".
    /// </summary>
    public const string Py4h96752zl6 = "1 год";
    public const string Py4h96752zl7 = "2 года";
    public const string StatM = " мес.";
    /// <summary>
    /// The order sentence reads: this, the order date, " на срок ", the term, " за ", the amount,
    /// then " ₽ ожидает оплаты.".
    /// </summary>
    public const string Lmainwindowlicensing13 = "Заказ от ";
    public const string Lmainwindowlicensing14 = " на срок ";
    public const string Lmainwindowlicensing15 = " за ";
    public const string Lmainwindowlicensing20 = " ₽ ожидает оплаты.";
    /// <summary>
    /// These three start with a space so that one of them can be appended to the pending-order
    /// sentence.
    /// </summary>
    public const string Lmainwindowlicensing17 = " Лицензия на этом компьютере отключена: обратитесь в поддержку.";
    public const string Lmainwindowlicensing16 = " Нажмите «Оплатить», чтобы перейти к оплате.";
    public const string Lmainwindowlicensing18 = " Если заказ уже оплачен, лицензия будет выдана автоматически.";
    /// <summary>
    /// The expiry date goes after this text, and the closing full stop follows it.
    /// </summary>
    public const string Lmainwindowlicensing21 = "Оплата получена. Лицензия действует до ";
    public const string Lmainwindowlicensing22 = ".";
}
