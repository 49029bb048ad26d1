/*
 * Loads an XML universal transfer document from bytes, checks its structure, and pulls out the
 * party INNs, routing IDs, number, date and one item per traceability code. Sending goes through
 * one of three methods. Each serializes a rewritten copy and, in PrepareForSending, runs it
 * through the same constructor again, so all parse checks repeat on what is actually sent.
 * MarketplaceSubmissionGuard keeps one receipt file per source key. Callers call Reserve first,
 * then Complete or RejectSchema on the returned path. A named mutex and create-new file semantics
 * stop two sends of the same key from overlapping.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public sealed class MarketplaceUpd
{
    /// <summary>
    /// With allowExcludedCodes the line quantity may exceed the number of codes instead of
    /// equalling it. For example, КолТов 3 with two codes left after an exclusion passes with the
    /// flag and throws without it.
    /// </summary>
    private MarketplaceUpd(byte[] bytes, bool allowExcludedCodes = false)
    {
        OriginalBytes = bytes;
        // Registering the code-pages provider is what lets Encoding.GetEncoding(1251) succeed on
        // .NET Core and later.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream(bytes);
        // DTDs are prohibited and no resolver is set, so no external entities are fetched. The
        // character cap matches the 20,000,000-byte limit in Read and Parse.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20000000 });
        Document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        var root = Document.Root ?? throw new InvalidDataException("XML УПД пуст.");
        if (root.Name != "Файл" || (string?)root.Attribute("ВерсПрог") != "МаркетПлейс 1.0")
            throw new InvalidDataException("Файл не является УПД МаркетПлейс версии 1.0.");
        FileId = (string?)root.Attribute("ИдФайл") ?? "";
        // Group 2 is the sender: 10 digits not starting with zero, or 12 digits. Group 3 is the
        // 12-digit recipient. The tail is 8 digits, an underscore and 12 digits.
        // PrepareSenderRouting relies on this exact shape when it rebuilds the prefix.
        var match = Regex.Match(FileId, @"^ON_(NSCHFDOPPROK|SCHFDOPPROV)_([1-9]\d{9}|\d{12})_(\d{12})_(\d{8}_\d{12})$");
        if (!match.Success) throw new InvalidDataException("ИдФайл не соответствует формату УПД ЭДО.");
        SenderId = match.Groups[2].Value;
        RecipientId = match.Groups[3].Value;
        // Every ИдОтпр and ИдПол under СвУчДокОбор must equal the IDs from ИдФайл. If no such
        // attributes exist, the check passes.
        if (root.Descendants("СвУчДокОбор").Attributes("ИдОтпр").Any(x => x.Value != SenderId) ||
            root.Descendants("СвУчДокОбор").Attributes("ИдПол").Any(x => x.Value != RecipientId))
            throw new InvalidDataException("Идентификаторы отправителя файла и документооборота разные.");
        // Single throws InvalidOperationException, not InvalidDataException, when there are zero
        // or several Документ elements.
        var document = root.Elements("Документ").Single();
        if ((string?)document.Attribute("Функция") != "СЧФДОП" ||
            ((string?)document.Attribute("ПоФактХЖ2") != "Счет-фактура и документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)" &&
             (string?)document.Attribute("ПоФактХЖ2") != "Документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)"))
            throw new InvalidDataException("Документ не является СЧФДОП/доп. УПД МаркетПлейс.");
        SellerInn = ReadInn(document, "СвПрод");
        BuyerInn = ReadInn(document, "СвПокуп");
        if (!InputValidation.TryNormalizeInn(SellerInn, out _) || !InputValidation.TryNormalizeInn(BuyerInn, out _))
            throw new InvalidDataException("ИНН УПД должны быть валидными 10 или 12 цифрами.");
        var basis = document.Element("ОснПер") ?? throw new InvalidDataException("Нет реквизитов ОснПер.");
        Number = (string?)basis.Attribute("НомерДок") ?? "";
        Date = (string?)basis.Attribute("ДатаДок") ?? "";
        // Only dates like 05.03.2024 are accepted, with two-digit day and month, because
        // ParseExact uses the invariant culture.
        if (Number.Length == 0 || !DateTime.TryParseExact(Date, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidDataException("Нет НомерДок/ДатаДок УПД.");
        // The set spans all ДаннТов lines, so a code repeated on two different lines is rejected
        // as well.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in document.Descendants("ДаннТов"))
        {
            var barcodes = part.Descendants("ШтрихкодТов").Select(x => x.Value).ToList();
            // Any child of Маркировка other than ШтрихкодТов rejects the whole document.
            if (part.Descendants("Маркировка").Elements().Any(x => x.Name != "ШтрихкодТов"))
                throw new InvalidDataException("В документе обнаружен штрихкод, не относящийся к proof of origin.");
            // AllowDecimalPoint permits no sign or thousands separator, so "-1" and "1,000" fail
            // to parse. "2.0" parses as 2 and matches two codes.
            if (!decimal.TryParse((string?)part.Attribute("КолТов"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var qtyValue) ||
                qtyValue <= 0 || (allowExcludedCodes ? qtyValue < barcodes.Count : qtyValue != barcodes.Count)) throw new InvalidDataException("Строка " + (string?)part.Attribute("НомСтр") + ".КолТов не равно числу proof of origin");
            foreach (var barcode in barcodes)
            {
                // Each code must already be in normalized form and be unique across all lines.
                // Characters 2..15 become the Gtin, so a normalized code is assumed to be at
                // least 16 characters long.
                if (EdoIdentificationCode.Normalize(barcode) != barcode || !seen.Add(barcode))
                    throw new InvalidDataException("Код прослеживаемости должен быть корректным и не дублироваться между строками документа.");
                // Items are numbered from 1 in document order, each with quantity 1. The Gtin is
                // the 14 characters at indices 2 to 15 of the code.
                Items.Add(new(Items.Count + 1, (string?)part.Attribute("НомТов") ?? "", Article: "", Size: "", Barcode: barcode, Code: barcode, Gtin: barcode[2..16], Quantity: 1, Problem: ""));
            }
        }
        if (Items.Count == 0)
            throw new InvalidDataException("Не найдены коды маркировки API2 в документе.");
    }

    public XDocument Document { get; }
    public byte[] OriginalBytes { get; }
    public string FileId { get; }
    public string SellerInn { get; }
    public string BuyerInn { get; }
    public string SenderId { get; }
    public string RecipientId { get; }
    public string Number { get; }
    public string Date { get; }
    /// <summary>
    /// SubmissionKey is the seller INN, buyer INN, date and number joined by colons, such as
    /// "1234567890:123456789012:05.03.2024:17".
    /// </summary>
    public string SubmissionKey => $"{SellerInn}:{BuyerInn}:{Date}:{Number}";
    public List<MarketplaceItem> Items { get; } = [];

    /// <summary>
    /// The file length is checked before reading, so an oversized file is never loaded. Parse then
    /// checks the byte count again.
    /// </summary>
    public static MarketplaceUpd Read(string path)
    {
        var length = new FileInfo(path).Length;
        if (length <= 0 || length > 20000000) throw new InvalidDataException("XML УПД пуст или превышает 20 МБ.");
        return Parse(File.ReadAllBytes(path));
    }

    public static MarketplaceUpd Parse(byte[] bytes)
    {
        if (bytes.Length is <= 0 or > 20000000) throw new InvalidDataException("XML УПД пуст или превышает 20 МБ.");
        return new MarketplaceUpd(bytes);
    }

    /// <summary>
    /// The routing rewrite runs first. Its bytes are re-parsed without the exclusion allowance,
    /// because no codes have been removed yet. Then the excluded codes go, the signer block is
    /// rebuilt from the profile, and the result is serialized and validated once more through
    /// Prepare. Duplicate excluded codes collapse in the set. Each excluded code must exist, and at
    /// least one item must remain.
    /// </summary>
    public (byte[] Bytes, string FileName) PrepareForSending(string connectedInn, string senderId, SignerProfile signer, bool delegated, IReadOnlyCollection<string> excludedCodes)
    {
        if (string.IsNullOrWhiteSpace(signer.Surname) || string.IsNullOrWhiteSpace(signer.Name))
            throw new InvalidDataException("Укажите фамилию и имя подписанта УПД.");
        var excluded = excludedCodes.ToHashSet(StringComparer.Ordinal);
        if (excluded.Any(code => !Items.Any(item => item.Code == code)))
            throw new InvalidDataException("Исключённый код не найден в документе.");
        if (excluded.Count >= Items.Count)
            throw new InvalidDataException("Для отправки должен остаться хотя бы одн proof of origin API230.");
        var copy = new MarketplaceUpd(PrepareSenderRouting(connectedInn, senderId).Bytes).Document;
        // ToList materializes the matches first, so removing nodes does not disturb the
        // Descendants enumeration.
        foreach (var node in copy.Descendants("ШтрихкодТов").Where(x => excluded.Contains(x.Value)).ToList()) node.Remove();
        // A Маркировка left with no children after the removal is deleted too.
        foreach (var marking in copy.Descendants("Маркировка").Where(x => !x.Elements().Any()).ToList()) marking.Remove();
        // Single throws if the document has no ИнфПолФХЖ4 or more than one. Any ФИЛица inside the
        // old block is dropped by the replacement.
        copy.Descendants("ИнфПолФХЖ4").Single().ReplaceWith(new XElement("ИнфПолФХЖ4",
            new XAttribute("Идентиф", string.IsNullOrWhiteSpace(signer.Position) ? "Директор" : signer.Position.Trim()),
            new XAttribute("Значен", "01"),
            new XAttribute("СтатусСост", delegated ? "02" : "01"),
            new XElement("ФИОПодтв", new XAttribute("Фамилия", signer.Surname.Trim()), new XAttribute("Имя", signer.Name.Trim()), string.IsNullOrWhiteSpace(signer.Patronymic) ? null : new XAttribute("Отчество", signer.Patronymic.Trim()))));
        // The comparison is case-insensitive, and UTF-8 is chosen only for a "utf-8" declaration.
        // Anything else, including no declaration, falls back to windows-1251. The exception
        // fallback makes characters that cannot be represented throw instead of being replaced.
        var outputEncoding = (Document.Declaration?.Encoding ?? "windows-1251").ToLowerInvariant() == "utf-8"
            ? new UTF8Encoding(false, true)
            : Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        using var ms = new MemoryStream();
        using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = outputEncoding, Indent = false }))
            copy.Save(writer);
        // The re-parsed file already carries senderId in ИдФайл, so the routing step inside
        // Prepare finds nothing to change and returns these bytes as they are.
        return new MarketplaceUpd(ms.ToArray(), true).Prepare(connectedInn, senderId, signer, delegated);
    }

    /// <summary>
    /// Checks that the chosen signer and mode agree with the signer block already in the document,
    /// then hands off to the routing rewrite.
    /// </summary>
    public (byte[] Bytes, string FileName) Prepare(string connectedInn, string senderId, SignerProfile signer, bool delegated)
    {
        if (!string.Equals(SellerInn, connectedInn, StringComparison.Ordinal)) throw new InvalidDataException("ИНН продавца в УПД не совпадает с подключённым ЭДО-ящиком.");
        if (!Regex.IsMatch(senderId, @"^[1-9]\d{9}$|^\d{12}$")) throw new InvalidDataException("Идентификатор отправителя ЭДО некорректен.");
        var signerBlock = Document.Descendants("ИнфПолФХЖ4").Single();
        var fio = signerBlock.Element("ФИОПодтв");
        // A missing ФИОПодтв or attribute counts as an empty string. Comparison is trimmed and
        // case-insensitive, so "ivanov " matches "Ivanov".
        bool Same(string attr, string value) => string.Equals((((string?)fio?.Attribute(attr)) ?? "").Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase);
        if (signer.Surname.Length == 0 || signer.Name.Length == 0 || !Same("Фамилия", signer.Surname) || !Same("Имя", signer.Name) || !Same("Отчество", signer.Patronymic))
            throw new InvalidDataException("ФИО подписанта должно совпадать с подтверждением в УПД.");
        var state = (string?)signerBlock.Attribute("СтатусСост");
        // In delegated mode the status may be 01 or 02. A direct signer requires exactly 01.
        if (delegated ? state is not ("01" or "02") : state != "01") throw new InvalidDataException("Для выбранного режима подписанта нужен согласованный СтатусСост УПД.");
        // Power-of-attorney details are required exactly when a delegated signer's status is 01,
        // and ФИЛица is forbidden otherwise (a direct signer has no power of attorney).
        if (state == "01" && delegated) ValidateDelegation(signerBlock.Element("ФИЛица"));
        else if (signerBlock.Elements("ФИЛица").Any()) throw new InvalidDataException("Полномочия ФИЛица указываются только при СтатусСост=01.");
        return PrepareSenderRouting(connectedInn, senderId);
    }

    /// <summary>
    /// Rebuilds ИдФайл with the new sender ID while keeping the file type, recipient and tail.
    /// Every ИдОтпр is updated to match.
    /// </summary>
    public (byte[] Bytes, string FileName) PrepareSenderRouting(string connectedInn, string senderId)
    {
        if (!string.Equals(SellerInn, connectedInn, StringComparison.Ordinal)) throw new InvalidDataException("ИНН продавца в УПД не совпадает с подключённым ЭДО-ящиком; отправка отменена.");
        if (!Regex.IsMatch(senderId, @"^[1-9]\d{9}$|^\d{12}$")) throw new InvalidDataException("Идентификатор отправителя ЭДО некорректен.");
        // FileId already matched the constructor regex, whose first group may be NSCHFDOPPROK or
        // SCHFDOPPROV; the prefix keeps the file's own type. The tail after the prefix, the date
        // and the 12-digit part, is kept unchanged.
        var fileType = FileId.Split('_')[1];
        var oldPrefix = $"ON_{fileType}_{SenderId}_{RecipientId}_";
        var newPrefix = $"ON_{fileType}_{senderId}_{RecipientId}_";
        // The old prefix is built from the stored SenderId, so the slice offset stays correct when
        // the lengths differ. Replacing a 10-digit sender with a 12-digit one shifts the tail by
        // two characters in the result only.
        var newFileId = newPrefix + FileId[oldPrefix.Length..];
        // ToArray returns a new array, so callers cannot change OriginalBytes through the result.
        if (newFileId == FileId) return (OriginalBytes.ToArray(), newFileId + ".xml");
        // The XDocument copy constructor deep-copies the tree, so Document itself stays unchanged.
        var copy = new XDocument(Document);
        copy.Root!.SetAttributeValue("ИдФайл", newFileId);
        foreach (var node in copy.Descendants("СвУчДокОбор").Attributes("ИдОтпр"))
            node.Value = senderId;
        // Unlike PrepareForSending, a declaration naming any other encoding throws here instead of
        // falling back to windows-1251.
        var encodingName = (Document.Declaration?.Encoding ?? "windows-1251").ToLowerInvariant();
        var encoding = encodingName is "windows-1251" ? Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
            : encodingName is "utf-8" ? new UTF8Encoding(false, true) : throw new InvalidDataException("Unsupported XML declaration encoding.");
        using var ms = new MemoryStream();
        using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = encoding, Indent = false })) copy.Save(writer);
        return (ms.ToArray(), newFileId + ".xml");
    }

    /// <summary>
    /// ИдДовер must be a non-empty GUID in hyphenated D form. ДатаВыдДовер must be dd.MM.yyyy and
    /// not later than today's local date. НомДовер is optional, but if present it must be non-blank
    /// and at most 50 characters. ВыданКем is required, with at most 500 characters.
    /// </summary>
    public static void ValidateDelegation(XElement? element)
    {
        if (element is null ||
            !Guid.TryParseExact((string?)element.Attribute("ИдДовер"), "D", out var delegateId) || delegateId == Guid.Empty ||
            !DateTime.TryParseExact((string?)element.Attribute("ДатаВыдДовер"), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var issuedAt) ||
            issuedAt > DateTime.Today ||
            (element.Attribute("НомДовер") is { } number && (string.IsNullOrWhiteSpace(number.Value) || number.Value.Length > 50)) ||
            string.IsNullOrWhiteSpace((string?)element.Attribute("ВыданКем")) || ((string?)element.Attribute("ВыданКем"))!.Length > 500)
            throw new InvalidDataException("Доверенность УПД заполнена некорректно.");
    }

    private static string ReadInn(XElement document, string tag)
    {
        var party = document.Descendants(tag).Single();
        // Exactly one ИННЮЛ or ИННФЛ attribute must appear among the party's descendants, matched
        // by local name. Zero or two throw InvalidOperationException.
        return party.Descendants().SelectMany(x => x.Attributes()).Single(x => x.Name.LocalName is "ИННЮЛ" or "ИННФЛ").Value;
    }
}

public static class MarketplaceSubmissionGuard
{
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaZo", "Отправки");
    /// <summary>
    /// The receipt name is the uppercase hex SHA-256 of the UTF-8 key. The same hash names a
    /// session-local mutex, so one key always maps to one file and one lock. An abandoned mutex is
    /// treated as acquired.
    /// </summary>
    public static string Reserve(string sourceKey, string fileName, string? directory = null, Func<string, bool>? confirmAcceptedRepeat = null)
    {
        directory ??= DirectoryPath;
        Directory.CreateDirectory(directory);
        var receiptPath = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceKey))) + ".log");
        using var ownership = new Mutex(false, @"Local\DorvaZo.Submission." + Path.GetFileNameWithoutExtension(receiptPath));
        bool acquired; try { acquired = ownership.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) throw new InvalidOperationException("Отправка этого УПД уже выполняется.");
        try
        {
            string? previousLog = null;
            // Without a callback an existing receipt is not inspected, so the CreateNew below
            // fails and the call reports a send in progress. The same happens when the old receipt
            // lacks the sent marker.
            if (File.Exists(receiptPath) && confirmAcceptedRepeat is not null)
            {
                var old = File.ReadAllText(receiptPath);
                if (old.Contains("Отправлено:", StringComparison.Ordinal))
                {
                    if (!confirmAcceptedRepeat(old)) throw new OperationCanceledException("Повтор уже принятого УПД отменён.");
                    // A confirmed repeat of an accepted send moves the old log aside under a
                    // random suffix. This frees the path, and the new receipt records the old
                    // file's name.
                    previousLog = receiptPath + ".old-" + Guid.NewGuid().ToString("N");
                    File.Move(receiptPath, previousLog);
                }
            }
            try
            {
                // CreateNew fails if the file exists. Together with the mutex, this makes file
                // creation the claim on the key, even after the mutex is released below.
                using var stream = new FileStream(receiptPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                writer.Write($"Попытка:{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\nФайл:{fileName}\n");
                if (previousLog is not null) writer.Write("Кеш идентификатора УКД из прошлой записи этого же исходного УПД: " + Path.GetFileName(previousLog));
            }
            catch (IOException) when (File.Exists(receiptPath)) { throw new InvalidOperationException("Отправка этого УПД уже выполняется."); }
            return receiptPath;
        }
        finally { ownership.ReleaseMutex(); }
    }
    /// <summary>
    /// Appends the sent marker that Reserve and RejectSchema search for. No separator is written
    /// before it.
    /// </summary>
    public static void Complete(string receiptPath, string resultId) => File.AppendAllText(receiptPath, "Отправлено:" + resultId);
    public static void RejectSchema(string receiptPath, string error)
    {
        // An accepted send cannot be marked rejected.
        if (File.ReadAllText(receiptPath).Contains("Отправлено:", StringComparison.Ordinal)) throw new InvalidOperationException("Невозможно перевести принятую отправку в неопределённый статус.");
        File.AppendAllText(receiptPath, "Отказ стандарта ЭДО:" + error);
        // Renaming the rejected receipt frees the original path, so a later Reserve for the same
        // key can create a fresh one.
        File.Move(receiptPath, receiptPath + ".rejected-" + Guid.NewGuid().ToString("N"));
    }
}
