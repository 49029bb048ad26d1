/*
 * Parses a received XML document from bytes and fills a read-only view with its heading, the
 * seller and buyer, the basis documents, the signer, the goods rows and the totals. The
 * constructor does all parsing once and works from the loaded document. A null-tolerant attribute
 * reader lets absent nodes show as empty text. The buttons reuse the constructor's results: one
 * previews the parsed XML, one lists the selected row's marking codes, and one saves the original
 * bytes unchanged under the name built from ИдФайл.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class CompactUpdDocumentView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// _bytes is what Save_Click writes and _document is what the display and XML preview read, so
    /// a saved file keeps the input's exact bytes.
    /// </summary>
    private readonly byte[] _bytes; private readonly XDocument _document; private readonly string _fileName;
    public IReadOnlyList<GoodsRow> Rows { get; }
    /// <summary>
    /// Never returns null. A missing node or attribute gives an empty text, so callers
    /// can pass null nodes.
    /// </summary>
    private static string A(XElement? node, string name) => (string?)node?.Attribute(name) ?? "";
    /// <summary>
    /// Parses with a dot decimal separator and prints two decimals in ru-RU style, so "1234.5"
    /// becomes "1 234,50". Text that does not parse comes back unchanged.
    /// </summary>
    private static string Money(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")) : value;
    public CompactUpdDocumentView(byte[] bytes, bool allowContinue = false, string? notice = null)
    {
        // ToArray makes a private copy, so later changes to the caller's array do not change what
        // gets saved.
        _bytes = bytes.ToArray();
        using var stream = new MemoryStream(_bytes);
        // A DTD in the input makes loading throw, no resolver is used for external resources, and
        // input over 20 million characters throws. Any such error leaves the constructor before
        // InitializeComponent runs.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
        _document = XDocument.Load(reader);
        InitializeComponent();
        var root = _document.Root!;
        _fileName = A(root, "ИдФайл") + ".xml";
        // Single throws unless exactly one СвСчФакт exists anywhere under the root.
        var invoice = root.Descendants("СвСчФакт").Single();
        var function = root.Element("СведИзмФХЖ1");
        var status = A(root.Descendants("Кривая").FirstOrDefault(), "Состояние");
        // "Действующ" and "Аннулирующ" have fixed captions. An empty or absent Состояние gives no
        // caption. Any other value is appended to the corrective caption.
        var caption = status == "Действующ" ? "СЧЕТ-ФАКТУРА" : status == "Аннулирующ" ? "АННУЛИРУЮЩИЙ СЧЕТ-ФАКТУРУ УПД" : "" == status ? "" : "КОРРЕКТИРУЮЩИЙ СЧЕТ-ФАКТУРУ УПД " + status;
        DocumentHeading.Text = "УПД № " + A(invoice, "НомерСчФ") + " от " + A(invoice, "ДатаСчФ") + ", " + A(function, "НомИспрСчФ") + ", идентификатор " + A(root, "ИдФайл");
        if (caption.Length > 0) DocumentHeading.Text += ", " + caption;
        // Underscore-separated parts: index 2 is shown for the buyer and index 3 for the seller.
        // Fewer parts give an empty text.
        var ids = A(root, "ИдФайл").Split('_');
        void Route(string tag, System.Windows.Controls.TextBlock text, System.Windows.Controls.TextBlock route, string id)
        {
            var party = invoice.Element(tag);
            var node = party?.Descendants("ИдСв").FirstOrDefault();
            // The ИНН shown joins ИННЮЛ from ИдСв with ИННФЛ from ИдСвЮЛУч, so whichever one is
            // present appears. КПП comes only from ИдСв.
            var subject = party?.Descendants("ИдСвЮЛУч").FirstOrDefault();
            // With no ИдСв node, the ФИО attribute values under ИдСвЮЛУч are joined instead.
            text.Text = (node == null ? string.Join(" ", subject?.Descendants("ФИО").Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(node, "Наим"))
                      + ", ИНН " + A(node, "ИННЮЛ") + A(subject, "ИННФЛ") + ", КПП " + A(node, "КПП");
            // Without АдрИнф, the address falls back to every attribute value of each ИдСвЮЛУч,
            // joined by spaces.
            var entity = party?.Descendants("АдрИнф").FirstOrDefault();
            route.Text = (entity == null ? string.Join(" ", party?.Descendants("ИдСвЮЛУч").Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(entity, "АдрТекст")) + "; код маршрута УПД: " + id;
        }
        Route("СвПрод", SellerText, SellerRouteText, ids.Length > 3 ? ids[3] : ""); Route("СвПокуп", BuyerText, BuyerRouteText, ids.Length > 2 ? ids[2] : "");
        // With no ДокПодтвОтгр the basis text is empty.
        BasisText.Text = string.Join("; ", root.Descendants("ДокПодтвОтгр").Select(x => A(x, "НаимДокПодтвОтгр") + " № " + A(x, "НомДокПодтвОтгр") + " от " + A(x, "ДатаДокПодтвОтгр")));
        // SingleOrDefault throws on more than one Подписант. With none, the signer text shows only
        // the separators.
        var sign = root.Descendants("Подписант").SingleOrDefault(); var person = sign?.Element("ФИО");
        SignerText.Text = A(person, "Фамилия") + " " + A(person, "Имя") + " " + A(person, "Отчество") + ", " + A(sign, "ИННФЛ");
        // ToArray runs the query once, because the grid and the code total both read Rows.
        Rows = root.Descendants("СведТов").Select(x =>
        {
            var codes = x.Descendants("КодМарк").Select(c => c.Value).ToArray();
            // An empty or absent НаимЕдИзм falls back to ОКЕИ_Тов. A nested СумНал value wins over
            // the outer element's text.
            return new GoodsRow(A(x, "НомСтр"), A(x, "НаимТов"), A(x, "КолТов"), string.IsNullOrEmpty(A(x, "НаимЕдИзм")) ? A(x, "ОКЕИ_Тов") : A(x, "НаимЕдИзм"), Money(A(x, "ЦенаТов")), Money(A(x, "СтТовБезНДС")), A(x, "НалСт"), Money(x.Element("СумНал")?.Element("СумНал")?.Value ?? x.Element("СумНал")?.Value ?? ""), Money(A(x, "СтТовУчНал")), A(x.Element("ДопСведТов"), "АртикулТов"), codes);
        }).ToArray();
        // Selecting the first row gives Codes_Click a row to show without a click.
        GoodsGrid.ItemsSource = Rows; if (Rows.Count > 0) GoodsGrid.SelectedIndex = 0;
        // SingleOrDefault throws if more than one ВсегоОпл exists. The code total sums every row's
        // codes.
        var totals = root.Descendants("ВсегоОпл").SingleOrDefault(); TotalsText.Text = "Итого по счету-фактуре, полученному от оператора: стоимость товаров " + Money(A(totals, "СтТовУчНалВсего")) + ", НДС " + Money(totals?.Element("СумНалВсего")?.Value ?? "") + ". Позиций: " + Rows.Count + ", кодов маркировки: " + Rows.Sum(x => x.CodeCount);
        // Only a null notice gets the default text. An empty string passed in stays empty.
        NoticeText.Text = notice ?? """
            Сформированный файл НЕ передавался сторонам и НЕ сохранён в «Документах».
            После согласования документ будет передан сторонам через сервис СУТП с сохранением юридически значимого фиксированного XML УПД.
            СУТП является вспомогательным каналом передачи и договорным основанием применения УКЭП, а не шлюзом государственных информационных систем.
            Для подписи и протокола отправки вскоре будет добавлен сервис СУТП.
            """;
    }
    /// <summary>
    /// The preview shows the parsed document serialized again, which can differ in formatting from
    /// the bytes Save_Click writes.
    /// </summary>
    private void Xml_Click(object sender, System.Windows.RoutedEventArgs e) => new GeneratedDocumentPreviewWindow("XML УПД", _document.ToString()) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    /// <summary>
    /// With no selected row the click does nothing.
    /// </summary>
    private void Codes_Click(object sender, System.Windows.RoutedEventArgs e) { if (GoodsGrid.SelectedItem is GoodsRow row) new GeneratedDocumentPreviewWindow($"{row.Name} · {row.CodeCount}", row.CodeCount == 0 ? "У товара нет кодов маркировки." : string.Join(Environment.NewLine, row.Codes)) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog(); }
    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "XML УПД|*.xml", FileName = _fileName, DefaultExt = ".xml", AddExtension = true };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
        // Write failures are shown in a message box instead of leaving the handler.
        try { File.WriteAllBytes(dialog.FileName, _bytes); } catch (Exception ex) { System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), ex.Message, "Сохранить XML", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Every field holds display text that is already formatted. CodeCount feeds both the totals
    /// line and the codes window title.
    /// </summary>
    public sealed record GoodsRow(string Number, string Name, string Quantity, string Unit, string Price, string Net, string VatRate, string Vat, string Gross, string Article, IReadOnlyList<string> Codes) { public int CodeCount => Codes.Count; }
}
