namespace ChestnyZnakCli;

/// <summary>Texts, COM names and subject patterns of certificate signing (Signing).</summary>
public static class Russian
{
    public const string Zero = "";
    public const char Space = ' ';

    // CryptoPro's CAPICOM/CAdESCOM classes and members called through COM.
    public const string CapicomStoreProgId = "CAPICOM.Store";
    public const string CadesSignerProgId = "CAdESCOM.CPSigner";
    public const string CadesSignedDataProgId = "CAdESCOM.CadesSignedData";
    public const string OpenMethod = "Open";
    public const string CloseMethod = "Close";
    public const string PersonalStoreName = "My";

    public const string CannotOpenPersonalStore = "Не удалось открыть личное хранилище сертификатов (код 0x";
    public const string HResultSuffix = "). ";
    public const string PersonalStoreHint = "Проверьте, что установлены КриптоПро CSP и КриптоПро ЭЦП Browser plug-in.";
    public const string InvalidSignatureBase64 = "Подпись получена не в формате Base64.";
    public const string InvalidSigningText = "Текст для подписи пуст или слишком велик.";
    public const string InvalidSigningData = "Данные для подписи пусты или слишком велики.";
    public const string SigningThreadName = "CAdES signing";
    public const string InvalidThumbprint = "Неверный отпечаток сертификата.";
    public const string CertificateNotFound = "Сертификат с отпечатком ";
    public const string CertificateNotFoundSuffix = " не найден в личном хранилище.";
    public const string CertificateNotCurrentlyValid = "Сертификат ещё не действует или уже истёк.";
    public const string CertificateChainInvalid = "Сертификат не прошёл проверку цепочки доверия.";
    public const string UnknownDate = "дата неизвестна";
    public const string BatchSessionName = "BatchSession";
    public const string BatchSessionThreadBound = "Сеанс подписи работает только в потоке, который его открыл.";
    public const string BatchCertificateNotCurrentlyValid = "Срок действия сертификата истёк во время пакетной подписи.";

    public static class DateFormat
    {
        public const string DayMonthYear = "dd.MM.yyyy";
    }

    /// <summary>Patterns over a certificate's subject line ("CN=…, ИНН ЮЛ=…, …").</summary>
    public static class Regex
    {
        // SubjectValue + key + SubjectValueContinue: group 1 is a quoted value, group 2 an unquoted one.
        public const string SubjectValue = @"(?:^|,)\s*";
        public const string SubjectValueContinue = @"\s*=\s*(?:""((?:[^""]|"""")*)""|([^,]*))";
        public const string DisplayName = @"(?:^|,)\s*CN=([^,]+)";
        // The organisation's INN first (ИНН ЮЛ, INNLE, or its OID), else the person's INN, whose
        // old twelve-digit form of an organisation's INN starts with 00.
        public const string SubjectInn = @"ИНН ЮЛ=(\d{10})\b";
        public const string SubjectInn2 = @"INNLE=(\d{10})\b";
        public const string SubjectInn3 = @"OID\.1\.2\.643\.100\.4=(\d{10})\b";
        public const string SubjectInn4 = @"ИНН=(?:00)?(\d{10}|\d{12})\b";
        public const string SubjectInn5 = @"INN=(?:00)?(\d{10}|\d{12})\b";
    }
}
