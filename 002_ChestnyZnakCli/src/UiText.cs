/*
 * Holds constant Russian texts and exact API values for the styled message box, the status chips,
 * polling a sent document in True API, and SSCC and KITU numbers. Some constants are whole
 * messages. Others are fragments that carry their own leading space, colon or trailing separator,
 * so they read correctly when put one after another.
 */
namespace ChestnyZnakCli;

/// <summary>Тексты окна сообщений, проверки отправленного документа, SSCC и плашек статуса.</summary>
internal static class UiText
{
    public const string Empty = "";

    // Styled message box.
    public const string TrueAPI = "Честный знак";
    /// <summary>
    /// Single characters used as the message box glyph for error, warning, question and
    /// information.
    /// </summary>
    public const string StyledMessageError = "✕";
    public const string StyledMessageWarning = "!";
    public const string StyledMessageQuestion = "?";
    public const string StyledMessageInformation = "i";
    public const string BtnOk = "ОК";
    public const string BtnYes = "Да";
    public const string BtnNo = "Нет";
    public const string BtnCancel = "Отмена";
    // Style resource key of the non-primary buttons.
    public const string SecondaryButtonStyle = "SecondaryButton";

    // Status chips: the converter parameter asking for the text colour, and the row categories
    // returned by CodeRowColors.Classify.
    public const string CodeStatusTextColor = "Text";
    public const string CodeColorRed = "problem";
    public const string CodeColorGreen = "good";
    public const string CodeColorYellow = "printed";

    // Polling a submitted document in True API. Document statuses and the code status are API values.
    public const string StatusWaitAcceptance = "WAIT_ACCEPTANCE";
    /// <summary>
    /// These and the waiting status above are compared with strings that True API returns, so they
    /// must keep the API's exact spelling and case. WAIT_ACCEPTANCE and ACCEPTED are document
    /// statuses, and APPLIED is a code status.
    /// </summary>
    public const string StatusAccepted = "ACCEPTED";
    public const string CisStatusApplied = "APPLIED";
    /// <summary>
    /// Fragments of the polling status line. Those starting with a colon continue after a
    /// document's name, those starting with a space add a sentence, and SecondsSuffix follows a
    /// number of seconds.
    /// </summary>
    public const string Document = "Документ ";
    public const string DocumentIsCheckedInTrueAPI = ": проверяю статус в Честном знаке...";
    public const string DocumentIs = ": ";
    public const string StatusWaitingProcessed = ": ждёт обработки, статус — ";
    public const string CodesReadyPrefix = " Новые коды доступны для ввода в оборот: ";
    public const string From = " из ";
    public const string CodeCheckFailedLog = "Проверка новых кодов для ввода в оборот; будет повторена позже";
    public const string CodeCheckUnavailable = " Проверка новых кодов временно недоступна.";
    public const string StillProcessingCheckLater = " Документ ещё обрабатывается: проверьте статус позже.";
    /// <summary>
    /// Has no trailing space, because the fragment that follows it, such as In5Seconds, begins with
    /// one.
    /// </summary>
    public const string NextCheckIn = " Следующая проверка через";
    public const string In5Seconds = " 5 секунд.";
    public const string StatusTrueAPIIsTemporarilyUnavailable = ": Честный знак временно недоступен, повтор через ";
    public const string SecondsSuffix = " с.";

    // SSCC and KITU.
    public const string KituPrefix = "00";
    /// <summary>
    /// Messages for SSCC checks. The ranges they state come from the 18-digit SSCC: an extension
    /// digit, the GS1 company prefix, a serial number and a check digit.
    /// </summary>
    public const string SsccDigitsOnly = "Контрольная цифра SSCC считается только по цифрам.";
    public const string SsccExtensionDigit = "Цифра расширения SSCC должна быть от 0 до 9.";
    public const string SsccCompanyPrefixLength = "Префикс компании GS1 должен содержать от 7 до 10 цифр.";
    /// <summary>
    /// A longer company prefix leaves fewer serial digits in the 18. A 7-digit prefix leaves 9
    /// serial digits (1+7+9+1), and a 10-digit prefix leaves 6 (1+10+6+1).
    /// </summary>
    public const string SsccSerialOutOfRange = "Серийный номер SSCC вне диапазона для префикса; префикс и наибольший номер: ";
    public const string KituInvalidSscc = "Для КИТУ нужен правильный SSCC из 18 цифр.";
    public const string SsccReservedElsewhere = "Номера SSCC сейчас резервирует другая программа. Повторите попытку.";
    /// <summary>
    /// These two end with a space so that the prefix or the error detail can be appended.
    /// </summary>
    public const string SsccNumbersExhausted = "Номера SSCC исчерпаны для префикса ";
    public const string SsccCounterCorrupt = "Файл счётчика SSCC повреждён: ";
}
