namespace ChestnyZnakCli;

/// <summary>Тексты окна сообщений, проверки отправленного документа, SSCC и плашек статуса.</summary>
internal static class UiText
{
    public const string Empty = "";

    // Styled message box.
    public const string TrueAPI = "Честный знак";
    public const string StyledMessageError = "✕";
    public const string StyledMessageWarning = "!";
    public const string StyledMessageQuestion = "?";
    public const string StyledMessageInformation = "i";
    public const string Btnok = "ОК";
    public const string BtnYes = "Да";
    public const string BtnNo = "Нет";
    public const string NotExecuted = "Отмена";
    // Style resource key of the non-primary buttons.
    public const string Buttonsecondary = "SecondaryButton";

    // Status chips: the converter parameter asking for the text colour, and the row categories
    // returned by CodeRowColors.Classify.
    public const string CodeStatusTextColor = "Text";
    public const string CodeColorRed = "problem";
    public const string CodeColorGreen = "good";
    public const string CodeColorYellow = "printed";

    // Polling a submitted document in True API. Document statuses and the code status are API values.
    public const string STATUS_ACCEPT_REJECT = "WAIT_ACCEPTANCE";
    public const string STATUSAccepted = "ACCEPTED";
    public const string AVAILABLE = "APPLIED";
    public const string Document = "Документ ";
    public const string DocumentIsCheckedInTrueAPI = ": проверяю статус в Честном знаке...";
    public const string DocumentIs = ": ";
    public const string StatusWaitingProcessed = ": ждёт обработки, статус — ";
    public const string NewCISAvailableForCommission = " Новые коды доступны для ввода в оборот: ";
    public const string From = " из ";
    public const string NewCISAvailableForCommissionChecksItWillBeRepeatedLater = "Проверка новых кодов для ввода в оборот; будет повторена позже";
    public const string AvailableCISAvailableForCommissionCheckIsTemporarilyUnavailable = " Проверка новых кодов временно недоступна.";
    public const string FrequencyCheckDocumentStatusInProcessingLastLTryLastBtn = " Документ ещё обрабатывается: проверьте статус позже.";
    public const string Nextcheckin = " Следующая проверка через";
    public const string In5Seconds = " 5 секунд.";
    public const string StatusTrueAPIIsTemporarilyUnavailable = ": Честный знак временно недоступен, повтор через ";
    public const string WITAterValue = " с.";

    // SSCC and KITU.
    public const string KiTuprefix = "00";
    public const string SscCdigits = "Контрольная цифра SSCC считается только по цифрам.";
    public const string SscCextension = "Цифра расширения SSCC должна быть от 0 до 9.";
    public const string SscCprefix = "Префикс компании GS1 должен содержать от 7 до 10 цифр.";
    public const string SscCserial = "Серийный номер SSCC вне диапазона для префикса; префикс и наибольший номер: ";
    public const string KiTuvalid18 = "Для КИТУ нужен правильный SSCC из 18 цифр.";
    public const string SSCCnumberreservat = "Номера SSCC сейчас резервирует другая программа. Повторите попытку.";
    public const string SSCCnumberexhausted = "Номера SSCC исчерпаны для префикса ";
    public const string SSCCnumberbroken = "Файл счётчика SSCC повреждён: ";
}
