/*
 * Turns the wizard's form fields and product rows into a windows-1251 encoded XML shipment
 * document and returns its bytes with a generated file name. BuildXml drives the work. It
 * validates the form and can store buyer and signer defaults in Settings. It builds one product
 * element per row while summing net and VAT totals, then joins parties, shipment basis, product
 * table and signer into one tree. The party helpers choose a legal-entity or sole-proprietor
 * identity from INN length. The parsing helpers turn free-text quantities, prices and VAT rates
 * into decimals and throw InvalidOperationException with a user-facing message on bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow : UserControl
{
    /// <summary>
    /// Returns the encoded bytes and the file name with ".xml" added. Any failed check throws
    /// before anything is returned. With rememberDefaults false nothing is written to Settings, so
    /// the call leaves the saved buyer and signer profiles untouched.
    /// </summary>
    private (byte[] Content, string FileName) BuildXml(string sellerEdoId, string buyerEdoId, bool rememberDefaults = true)
    {
        // Form validation runs before any defaults are saved, so an invalid form leaves Settings
        // unchanged.
        ValidateForm();
        // Registering the code-pages provider is what makes code page 1251 available to
        // Encoding.GetEncoding on .NET Core and later; without it the next call throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(1251);
        // The remembered buyer route is the manually typed route when that option is checked,
        // otherwise the buyerEdoId passed in.
        if (rememberDefaults)
            Settings.RememberEdoParty(new EdoPartyCandidate(
                BuyerInnTextBox.Text,
                BuyerKppTextBox.Text,
                BuyerNameTextBox.Text,
                ManualBuyerRouteCheck.IsChecked == true ? BuyerEdoIdTextBox.Text : buyerEdoId,
                BuyerAddressTextBox.Text));
        // The null-forgiving access throws InvalidOperationException if the picker holds no date.
        var documentDate = DocumentDatePicker.SelectedDate!.Value;
        // The selected item's Tag supplies the Функция attribute; an item without a Tag falls back
        // to СЧФДОП.
        var functionId = ((ComboBoxItem)FunctionCombo.SelectedItem).Tag?.ToString() ?? "СЧФДОП";
        // A null or blank buyer id throws through Required. The trimmed id goes into the file name
        // as is, without the SafeId filtering applied to the seller id.
        var toEdoId = Required(buyerEdoId?.Trim() ?? string.Empty, "идентификатор покупателя в ЭДО");
        // The buyer route must pass the route format check (the operators' 2AF…, 2AI…, 2AJ… ids);
        // anything else stops the export.
        if (BuyerEdoRoute.ManualFormatError(toEdoId) is { } routeError)
            throw new InvalidOperationException("Идентификатор покупателя в ЭДО указан некорректно: " + routeError);
        // The seller id is trimmed and required, then reduced to letters, digits, '-' and '_'
        // before it is used in the file name.
        var fromEdoId = SafeId(Required(sellerEdoId?.Trim() ?? string.Empty, "идентификатор продавца в ЭДО"));
        // The GUID is formatted as 32 hex digits without hyphens, so two builds of the same
        // document on the same date still get different names.
        var fileName = $"ON_NSCHFDOPPR_{toEdoId}_{fromEdoId}_{documentDate:yyyyMMdd}_{Guid.NewGuid():N}";

        // Running totals across all rows. hasVatRate turns true once any row has a rate other than
        // "без НДС", and it decides whether the grand total carries a VAT sum or the без НДС
        // marker.
        decimal net = 0, vat = 0;
        var hasVatRate = false;
        var productElements = new List<XElement>();
        var row = 0;
        foreach (var product in _products)
        {
            var qty = ParseDecimal(product.Quantity, "количество");
            var price = ParseDecimal(product.Price, "цена");
            // Each row's net is rounded to two places before it is added, so the totals are sums
            // of rounded rows. Example: quantity 3 at 33.333 gives 99.999, which is stored as
            // 100.00.
            var rowNet = decimal.Round(qty * price, 2);
            var rate = NormalizeVatRate(product.VatRate);
            // Example: net 100.00 at "20%" gives VAT 20.00 and gross 120.00.
            var rowVat = CalculateVat(rowNet, rate, product.VatAmount);
            var rowGross = rowNet + rowVat;
            net += rowNet;
            vat += rowVat;
            if (rate != "без НДС") hasVatRate = true;
            // Rows without a chosen unit fall back to UnitOfMeasureOption.Pieces.
            var unit = product.SelectedUnit ?? UnitOfMeasureOption.Pieces;

            // ++row numbers rows from 1. XElement drops null content, so the customs block and the
            // article attribute appear only when filled. Each marking code becomes its own Значен
            // child under Текст, and a rejected code aborts the whole build. A "0%" row still gets
            // a СумНал of 0.00, because only "без НДС" switches to the БезНДС marker.
            productElements.Add(new XElement("СвТов",
                new XAttribute("НомСтр", ++row),
                new XAttribute("НазТов", Required(product.Name, "Товар")),
                new XAttribute("ОКЕИ_Тов", unit.Code),
                new XAttribute("НаимЕдИзм", unit.ShortName),
                new XAttribute("КолТов", FormatAmount(qty)),
                new XAttribute("ЦенаТов", FormatAmount(price)),
                new XAttribute("СтТовБезНДС", FormatAmount(rowNet)),
                new XAttribute("НалСтав", rate),
                new XAttribute("СтТовУчНал", FormatAmount(rowGross)),
                string.IsNullOrWhiteSpace(product.CustomsDeclaration) ? null : new XElement("ДопИнфОЕИТов",
                    new XAttribute("ПрТов", product.CountryCode.Trim()),
                    new XAttribute("НомерДтОЕИТов", product.CustomsDeclaration.Trim())),
                new XElement("ИнфПолФХЖ2",
                    new XAttribute("Идентиф", "1"),
                    string.IsNullOrWhiteSpace(product.Article) ? null : new XAttribute("Значен", product.Article),
                    new XElement("Текст", product.Codes.Select(code => new XElement("Значен", MarkingCodeForEdoXml(code))))),
                new XElement("СумАкциз", new XElement("БезАкциз", "без акциза")),
                new XElement("СумНал", rate == "без НДС" ? new XElement("БезНДС", "без НДС") : new XElement("СумНал", FormatAmount(rowVat)))));
        }

        // Date and time of forming the file come from the clock. They are separate from the
        // user-chosen document date used everywhere else.
        var dateNow = DateTime.Now.ToString("dd.MM.yyyy");
        var timeNow = DateTime.Now.ToString("HH.mm.ss");
        var docDate = documentDate.ToString("dd.MM.yyyy");
        var documentName = "Документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)";
        // The shipper block repeats the seller's details and the consignee block repeats the
        // buyer's.
        var seller = Party("СвПрПер", SellerNameTextBox.Text, SellerInnTextBox.Text, SellerKppTextBox.Text, SellerAddressTextBox.Text);
        var buyer = Party("СвПокуп", BuyerNameTextBox.Text, BuyerInnTextBox.Text, BuyerKppTextBox.Text, BuyerAddressTextBox.Text);
        var shipper = new XElement("ГрузОт", new XElement("ГрузОтпр", PartyDetails(SellerNameTextBox.Text, SellerInnTextBox.Text, SellerKppTextBox.Text, SellerAddressTextBox.Text)));
        var consignee = new XElement("ГрузПолуч", PartyDetails(BuyerNameTextBox.Text, BuyerInnTextBox.Text, BuyerKppTextBox.Text, BuyerAddressTextBox.Text));
        // The shipment confirmation reuses the full document name together with the document's own
        // number and date.
        var shipmentDocument = new XElement("ДокПодтвОтгр",
            new XAttribute("НаимОсн", documentName),
            new XAttribute("НомОсн", NumberTextBox.Text.Trim()),
            new XAttribute("ДатаОсн", docDate));
        // The totals element follows the row elements inside the table, and its gross is net + vat
        // from the running sums. A mix of "без НДС" rows and rows with a rate reports the summed
        // VAT.
        var productBlock = new XElement("ТаблСчФакт", productElements, new XElement("ВсегоОпл",
            new XAttribute("СтТовБезНДСВсего", FormatAmount(net)),
            new XAttribute("СтТовУчНалВсего", FormatAmount(net + vat)),
            new XElement("СумНалВсего", hasVatRate ? new XElement("СумНал", FormatAmount(vat)) : new XElement("БезНДС", "без НДС"))));
        var sellerTransfer = new XElement("СвПер",
            new XAttribute("СодОпер", "Товары переданы"),
            new XAttribute("ДатаПер", docDate));
        // When checked, the basis name, number and date come from the form, and an empty basis
        // date picker makes .Value throw. When unchecked, БезДокОсн with value 1 is written
        // instead.
        if (IncludeBasisCheckBox.IsChecked == true)
        {
            sellerTransfer.Add(new XElement("ОснПер",
                new XAttribute("НаимОсн", BasisNameTextBox.Text.Trim()),
                new XAttribute("НомОсн", BasisNumberTextBox.Text.Trim()),
                new XAttribute("ДатаОсн", BasisDatePicker.SelectedDate!.Value.ToString("dd.MM.yyyy"))));
        }
        else sellerTransfer.Add(new XElement("БезДокОсн", "1"));
        // The signer profile is stored under the _thumbprint key, after every row and party has
        // passed its checks.
        if (rememberDefaults)
            Settings.RememberSignerProfile(_thumbprint, new SignerProfile(
                SignerSurnameTextBox.Text,
                SignerNameTextBox.Text,
                SignerPatronymicTextBox.Text,
                SignerPositionTextBox.Text));
        // Child order here becomes element order in the output: header with parties, product
        // table, transfer details, then signer. The turnover element appears only when the
        // selected item's Tag is a non-empty string. Tag "01" maps to the domestic text, and any
        // other value maps to the export text.
        var document = new XElement("Документ",
            new XAttribute("ВерсИнфПр", "1.00"),
            new XAttribute("КНД", "1115131"),
            new XAttribute("Функция", functionId),
            new XAttribute("ПоФактХЖ", documentName),
            new XAttribute("ДатаИнфПр", dateNow),
            new XAttribute("ВремИнфПр", timeNow),
            new XAttribute("НаимЭконСубСост", SellerNameTextBox.Text.Trim()),
            new XElement("СчФактДоп",
                new XAttribute("НомерСчФ", NumberTextBox.Text.Trim()),
                new XAttribute("ДатаСчФ", docDate),
                seller, shipper, consignee, shipmentDocument, buyer,
                new XElement("ИнфПолФХЖ1", new XAttribute("Идентиф", "643"), new XAttribute("Значен", "OrderName")),
                (TurnoverCombo.SelectedItem is ComboBoxItem { Tag: string turnoverType } && turnoverType.Length > 0)
                    ? new XElement("ОбстТордВ6", new XAttribute("ОбстТорг", turnoverType == "01" ? "01 - Внутрироссийский оборот" : "21 - Экспорт"))
                    : null),
            productBlock,
            new XElement("СвПродПер", sellerTransfer),
            BuildSigner());
        // ИдФайл repeats the generated file name without its extension.
        var xml = new XDocument(new XDeclaration("1.0", "windows-1251", null),
            new XElement("Файл", new XAttribute("ИдФайл", fileName), new XAttribute("ВерсФорм", "5.05"), new XAttribute("ВерсПрог", "ChestnyZnakCli-1.0"), document));
        using var memory = new MemoryStream();
        // The writer is disposed in its own block, which flushes it before ToArray reads the
        // stream. Reading first could return incomplete bytes.
        var settings = new XmlWriterSettings { Encoding = encoding, Indent = true, OmitXmlDeclaration = false };
        using (var writer = XmlWriter.Create(memory, settings)) xml.Save(writer);
        return (memory.ToArray(), fileName + ".xml");
    }

    /// <summary>
    /// Blank codes are rejected before conversion. After DocumentKi, any character XML 1.0 cannot
    /// hold stops the export. That covers control characters other than tab, line feed and carriage
    /// return.
    /// </summary>
    private string MarkingCodeForEdoXml(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Передан пустой КИ маркированного товара");
        var value = DocumentKi(code);
        if (value.Any(c => !XmlConvert.IsXmlChar(c))) throw new InvalidOperationException("Код маркировки содержит символ, который не может быть выгружен в UTD XML. Загрузка в ОН-НСЧФДОППР остановлена");
        return value;
    }

    /// <summary>
    /// NeedsMarketplaceDelegation is read once so the authority code and the appended delegation
    /// element agree. When it is true, УпПредК is forced to "01"; otherwise _authorityCode is used.
    /// The patronymic attribute is added only when its box is not blank.
    /// </summary>
    private XElement BuildSigner()
    {
        var needsDelegation = NeedsMarketplaceDelegation;
        var signer = new XElement("ПодписантПрод",
            new XAttribute("Должность", SignerPositionTextBox.Text.Trim()),
            new XAttribute("УпПред", "1"),
            new XAttribute("УпПредК", needsDelegation ? "01" : _authorityCode),
            new XElement("ФИО",
                new XAttribute("Фамилия", SignerSurnameTextBox.Text.Trim()),
                new XAttribute("Имя", SignerNameTextBox.Text.Trim()),
                string.IsNullOrWhiteSpace(SignerPatronymicTextBox.Text) ? null : new XAttribute("Отчество", SignerPatronymicTextBox.Text.Trim())));
        if (needsDelegation) signer.Add(MarketplaceDelegation());
        return signer;
    }

    /// <summary>
    /// A missing issue date writes an empty string instead of throwing, and a blank number omits
    /// its attribute. The URL text always goes into ИдентСведДов. It is also copied to ДопСведДов
    /// only when it parses as an absolute http or https URI, so text without a scheme adds nothing.
    /// </summary>
    private XElement MarketplaceDelegation()
    {
        return new XElement("СведДоверОргУч",
            new XAttribute("РегНомДов", MarketplaceMchdId.Text.Trim()),
            new XAttribute("ДатаВыдДов", MarketplaceMchdDate.SelectedDate?.ToString("dd.MM.yyyy") ?? string.Empty),
            string.IsNullOrWhiteSpace(MarketplaceMchdNumber.Text) ? null : new XAttribute("НомерДов", MarketplaceMchdNumber.Text.Trim()),
            new XAttribute("ИдентСведДов", MarketplaceMchdUrl.Text.Trim()),
            Uri.TryCreate(MarketplaceMchdUrl.Text.Trim(), UriKind.Absolute, out var delegationUrl) && delegationUrl.Scheme is "http" or "https" ? new XAttribute("ДопСведДов", MarketplaceMchdUrl.Text.Trim()) : null);
    }

    private static XElement Party(string element, string name, string inn, string kpp, string address)
    {
        return new XElement(element, PartyDetails(name, inn, kpp, address));
    }

    /// <summary>
    /// Shared by the party and the shipper/consignee blocks. The country attributes are fixed, so
    /// only the trimmed free-text address varies.
    /// </summary>
    private static XElement[] PartyDetails(string name, string inn, string kpp, string address)
    {
        return [new XElement("ИдСв", PartyIdentity(name, inn, kpp)),
            new XElement("Адрес", new XElement("АдрИнф", new XAttribute("КодСтр", "643"), new XAttribute("НаимСтран", "Российская Федерация"), new XAttribute("АдрРФ", address.Trim())))];
    }

    /// <summary>
    /// Chooses by the trimmed INN length. Exactly 10 characters gives the legal-entity block with
    /// КПП, and any other length is handled as a sole proprietor.
    /// </summary>
    private static XElement PartyIdentity(string name, string inn, string kpp)
    {
        inn = inn.Trim();
        name = name.Trim();
        if (inn.Length == 10)
        {
            return new XElement("СвЮЛУч",
                new XAttribute("НаимОрг", name),
                new XAttribute("ИННЮЛ", inn),
                new XAttribute("КПП", kpp.Trim()));
        }

        // For a 12-digit INN the name is treated as a sole proprietor's full name. The
        // "индивидуальный предприниматель" wording is removed wherever it appears, and a leading
        // "ИП" followed by a space is cut off, so the remaining words read as surname,
        // first name and optional patronymic.
        var normalizedName = name.Replace("индивидуальный предприниматель", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (normalizedName.StartsWith("ИП ", StringComparison.OrdinalIgnoreCase)) normalizedName = normalizedName[3..].Trim();
        // Words are split on spaces, with empty entries dropped. With four words, the first two
        // become surname and name and the last two are joined as the patronymic.
        var parts = normalizedName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) throw new InvalidOperationException("Для ИП нужно указать фамилию и имя. Отчество можно добавить третьим словом");
        return new XElement("СвИП",
            new XAttribute("ИННФЛ", inn),
            new XElement("ФИО",
                new XAttribute("Фамилия", parts[0]),
                new XAttribute("Имя", parts[1]),
                parts.Length < 3 ? null : new XAttribute("Отчество", string.Join(' ', parts.Skip(2)))));
    }

    /// <summary>
    /// Commas are turned into dots so both separators work, and parsing uses the invariant culture.
    /// Example: "12,5" parses to 12.5. Negative or unparseable input throws and names the field.
    /// </summary>
    private static decimal ParseDecimal(string value, string name)
    {
        value = value.Trim().Replace(',', '.');
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result) || result < 0)
            throw new InvalidOperationException($"Поле «{name}» заполнено некорректно ({value}). Введите неотрицательное число");
        return result;
    }

    private static bool TryPositiveDecimal(string value)
    {
        return decimal.TryParse(value.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var result) && result > 0;
    }

    /// <summary>
    /// The compact spelling "БезНДС" in any case is mapped to "без НДС" before the membership check
    /// against AllowedVatRates.
    /// </summary>
    private static string NormalizeVatRate(string value)
    {
        value = value.Trim();
        if (value.Equals("БезНДС", StringComparison.OrdinalIgnoreCase)) value = "без НДС";
        if (!AllowedVatRates.Contains(value)) throw new InvalidOperationException($"Недопустимая ставка НДС для УПД: {value}");
        return value;
    }

    private static decimal CalculateVat(decimal net, string vatRate, string displayedVat)
    {
        // Zero rates return 0 without parsing anything. An agent-calculated rate takes the row's
        // entered VAT amount as it stands instead of computing one.
        if (vatRate == "без НДС" || vatRate == "0%") return 0;
        if (vatRate == "НДС исчислен агентом") return ParseDecimal(displayedVat, "НДС агента");
        // A fraction rate such as "20/120" is the VAT's share of the VAT-inclusive amount, so on
        // the net it is 20 / (120 - 20). Example: net 100.00 * 20 / 100 = 20.00, rounded to 2
        // places, for a gross of 120.00.
        if (vatRate.Contains('/'))
        {
            var pair = vatRate.Split('/');
            var vat = ParseDecimal(pair[0], "ставка НДС");
            var gross = ParseDecimal(pair[1], "ставка НДС");
            return decimal.Round(net * vat / (gross - vat), 2);
        }
        // Percent form: "10%" becomes 10, so net 33.33 gives 3.333, rounded to 3.33.
        var rate = ParseDecimal(vatRate.Replace("%", string.Empty), "ставка НДС");
        return decimal.Round(net * rate / 100m, 2);
    }

    /// <summary>
    /// Throws when InputValidation rejects the INN. A 10-digit INN also needs a КПП of exactly nine
    /// digits, checked untrimmed; a 12-digit INN skips that check. The address must be at least 10
    /// characters after trimming and contain a letter.
    /// </summary>
    private static void ValidateLegalParty(string innValue, string kppValue, string address, string partyName)
    {
        if (!InputValidation.TryNormalizeInn(innValue, out var inn))
            throw new InvalidOperationException($"ИНН {partyName} указан некорректно: должно быть 10 цифр для юрлица или 12 для ИП");
        if (inn.Length == 10 && (kppValue.Length != 9 || !kppValue.All(char.IsDigit)))
            throw new InvalidOperationException($"КПП {partyName} для юридического лица должен содержать 9 цифр");
        var value = address.Trim();
        if (value.Length < 10 || !value.Any(char.IsLetter))
            throw new InvalidOperationException($"Адрес {partyName} для УПД должен содержать почтовый индекс и населённый пункт");
    }

    /// <summary>
    /// Always two decimals with a dot and no group separators: 1234.5 gives "1234.50".
    /// </summary>
    private static string FormatAmount(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter, so Cyrillic letters are kept.
    /// </summary>
    private static string SafeId(string value)
    {
        return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
    }

    /// <summary>
    /// Returns the trimmed value. Null, empty or whitespace-only input throws with the field name
    /// in the message.
    /// </summary>
    private static string Required(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException($"Заполните поле «{name}»");
        return value.Trim();
    }

    /// <summary>
    /// The status totals sum each row's NetValue, VatValue and GrossValue properties rather than
    /// the BuildXml calculation. Codes are counted across all rows.
    /// </summary>
    private void UpdateCount() => CountText.Text = $"Строк: {_products.Count}, кодов: {_products.Sum(p => p.Codes.Count)}, сумма без НДС: {_products.Sum(product => product.NetValue):0.00}, НДС: {_products.Sum(product => product.VatValue):0.00}, с НДС: {_products.Sum(product => product.GrossValue):0.00}";
}
