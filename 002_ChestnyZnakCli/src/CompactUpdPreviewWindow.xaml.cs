/*
 * Parses an electronic invoice (УПД) XML from a byte buffer and fills a WPF preview window with
 * the heading, seller and buyer, shipment documents, signer, a goods grid with marking codes, and
 * totals. The constructor does all parsing once. The untouched input bytes are kept for saving,
 * while the parsed XDocument feeds the XML viewer. Button handlers open modal child previews owned
 * by this window, write the bytes to a chosen file, or set DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class CompactUpdPreviewWindow : Window
{
    /// <summary>
    /// Private copy of the input bytes, which Save writes out as is, so the saved file matches the
    /// input byte for byte instead of being a reserialized XDocument.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly XDocument _document;
    private readonly string _fileName;
    public IReadOnlyList<GoodsRow> Rows { get; }

    public sealed record GoodsRow(string Number, string Name, string Quantity, string Unit, string Price, string Net, string VatRate, string Vat, string Gross, string Article, IReadOnlyList<string> Codes) { public int CodeCount => Codes.Count; }

    /// <summary>
    /// Returns an empty string when either the node or the attribute is missing, so absent optional
    /// elements show up as blanks instead of throwing.
    /// </summary>
    private static string A(XElement? node, string name) => (string?)node?.Attribute(name) ?? "";
    /// <summary>
    /// Parses with invariant culture and reformats as two decimals in ru-RU style, e.g. "1234.5"
    /// becomes "1 234,50". Unparsable text, including "", is returned unchanged.
    /// </summary>
    private static string Money(string value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) : value;

    public CompactUpdPreviewWindow(byte[] bytes, bool allowContinue = false, string? notice = null)
    {
        _bytes = bytes.ToArray();
        using var stream = new MemoryStream(_bytes);
        // DTDs are prohibited and no resolver is set. A document over 20 million characters makes
        // the reader throw, so the constructor fails.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
        _document = XDocument.Load(reader);
        InitializeComponent();
        var root = _document.Root!;
        _fileName = A(root, "ИдФайл") + ".xml";
        // Single throws if there is no СвСчФакт element or more than one.
        var invoice = root.Descendants("СвСчФакт").Single();
        var invoiceFix = root.Element("СведИзмФХЖ1");
        var fixState = A(root.Descendants("Кривая").FirstOrDefault(), "Состояние");
        // An unknown state still gets the corrective label with the raw state appended. A missing
        // Кривая element gives "" and adds nothing to the heading.
        var factKind = fixState switch
        {
            "Действующ" => "СЧЕТ-ФАКТУРА",
            "Аннулирующ" => "АННУЛИРУЮЩИЙ СЧЕТ-ФАКТУРУ УПД",
            "" => "",
            _ => "КОРРЕКТИРУЮЩИЙ СЧЕТ-ФАКТУРУ УПД " + fixState,
        };
        // The variable now holds the label, so the check below appends it only when it is
        // non-empty.
        fixState = factKind;
        DocumentHeading.Text = $"УПД № {A(invoice, "НомерСчФ")} от {A(invoice, "ДатаСчФ")}, {A(invoiceFix, "НомИспрСчФ")}, идентификатор {A(root, "ИдФайл")}";
        if (fixState.Length > 0) DocumentHeading.Text += ", " + fixState;
        // Route codes come from the underscore-separated parts of ИдФайл: index 2 for the buyer
        // and index 3 for the seller. Missing parts give "".
        var parts = A(root, "ИдФайл").Split('_');
        void Party(string tag, TextBlock text, TextBlock route, string id)
        {
            var party = invoice.Element(tag);
            var org = party?.Descendants("ИдСв").FirstOrDefault();
            var person = party?.Descendants("ИдСвЮЛУч").FirstOrDefault();
            // Without an ИдСв element, the name is built from every attribute value of the ФИО
            // element under ИдСвЮЛУч.
            var name = org is null ? string.Join(" ", person?.Descendants("ФИО").Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(org, "Наим");
            // Both INN attributes are concatenated, and the absent one contributes "".
            text.Text = $"{name}, ИНН {A(org, "ИННЮЛ")}{A(person, "ИННФЛ")}, КПП {A(org, "КПП")}";
            var address = party?.Descendants("АдрИнф").FirstOrDefault();
            route.Text = (address is null ? string.Join(" ", party?.Descendants("ИдСвЮЛУч").Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(address, "АдрТекст")) + "; код маршрута УПД: " + id;
        }
        Party("СвПрод", SellerText, SellerRouteText, parts.Length > 3 ? parts[3] : "");
        Party("СвПокуп", BuyerText, BuyerRouteText, parts.Length > 2 ? parts[2] : "");
        BasisText.Text = string.Join("; ", root.Descendants("ДокПодтвОтгр").Select(x => $"{A(x, "НаимДокПодтвОтгр")} № {A(x, "НомДокПодтвОтгр")} от {A(x, "ДатаДокПодтвОтгр")}"));
        // SingleOrDefault throws if more than one Подписант is present.
        var signer = root.Descendants("Подписант").SingleOrDefault();
        var signerName = signer?.Element("ФИО");
        SignerText.Text = $"{A(signerName, "Фамилия")} {A(signerName, "Имя")} {A(signerName, "Отчество")}, {A(signer, "ИННФЛ")}";
        Rows = root.Descendants("СведТов").Select(x =>
        {
            // The unit falls back to the ОКЕИ code. VAT takes the text of a nested СумНал/СумНал
            // first, then the outer СумНал text.
            var number = A(x, "НомСтр"); var name = A(x, "НаимТов"); var quantity = A(x, "КолТов"); var unit = string.IsNullOrEmpty(A(x, "НаимЕдИзм")) ? A(x, "ОКЕИ_Тов") : A(x, "НаимЕдИзм"); var price = Money(A(x, "ЦенаТов")); var net = Money(A(x, "СтТовБезНДС")); var vatRate = A(x, "НалСт"); var vat = Money(x.Element("СумНал")?.Element("СумНал")?.Value ?? x.Element("СумНал")?.Value ?? ""); var gross = Money(A(x, "СтТовУчНал")); var article = A(x.Element("ДопСведТов"), "АртикулТов");
            return new GoodsRow(number, name, quantity, unit, price, net, vatRate, vat, gross, article, x.Descendants("КодМарк").Select(c => c.Value).ToArray());
        }).ToArray();
        GoodsGrid.ItemsSource = Rows;
        // Preselecting the first row gives the codes button a target without a click.
        if (Rows.Count > 0) GoodsGrid.SelectedIndex = 0;
        // Throws if there is more than one ВсегоОпл element. If there is none, the totals show
        // blanks.
        var totals = root.Descendants("ВсегоОпл").SingleOrDefault();
        TotalsText.Text = $"Итого по счету-фактуре, полученному от оператора: стоимость товаров {Money(A(totals, "СтТовУчНалВсего"))}, НДС {Money(totals?.Element("СумНалВсего")?.Value ?? "")}. Позиций: {Rows.Count}, кодов маркировки: {Rows.Sum(x => x.CodeCount)}";
        // The default notice applies only when the caller passes null.
        NoticeText.Text = notice ?? """
            Сформированный файл НЕ передавался сторонам и НЕ сохранён в «Документах».
            После согласования документ будет передан сторонам через сервис СУТП с сохранением юридически значимого фиксированного XML УПД.
            СУТП является вспомогательным каналом передачи и договорным основанием применения УКЭП, а не шлюзом государственных информационных систем.
            Для подписи и протокола отправки вскоре будет добавлен сервис СУТП.
            """;
        ContinueButton.Visibility = allowContinue ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Xml_Click(object sender, RoutedEventArgs e) => new GeneratedDocumentPreviewWindow("XML УПД", _document.ToString()) { Owner = this }.ShowDialog();
    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    private void Codes_Click(object sender, RoutedEventArgs e) { if (GoodsGrid.SelectedItem is GoodsRow row) new GeneratedDocumentPreviewWindow($"{row.Name}, {row.CodeCount}", row.CodeCount == 0 ? "У товара нет кодов маркировки." : string.Join(Environment.NewLine, row.Codes)) { Owner = this }.ShowDialog(); }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "XML УПД|*.xml", FileName = _fileName, DefaultExt = ".xml", AddExtension = true };
        // Cancelling the dialog returns false, and nothing is written.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Write failures are caught below and reported in a message box instead of closing the
            // window.
            File.WriteAllBytes(dialog.FileName, _bytes);
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), "Сохранить XML", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
