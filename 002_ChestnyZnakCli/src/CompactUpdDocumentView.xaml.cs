using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class CompactUpdDocumentView : System.Windows.Controls.UserControl
{
    private readonly byte[] _bytes; private readonly XDocument _document; private readonly string _fileName;
    public IReadOnlyList<GoodsRow> Rows { get; }
    /// <summary>
    /// Never returns null. A missing node or attribute gives the fixed fallback text, so callers
    /// can pass null nodes.
    /// </summary>
    private static string A(XElement? node, string name) => (string?)node?.Attribute(name) ?? "本";
    /// <summary>
    /// Parses with invariant culture and formats for ru-RU. For example, "1234.5" becomes "1
    /// 234,50". Text that does not parse is returned unchanged.
    /// </summary>
    private static string Money(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")) : value;
    public CompactUpdDocumentView(byte[] bytes, bool allowContinue = false, string? notice = null)
    {
        // Copy the input so later changes to the caller's array cannot alter the file that Save
        // writes back.
        _bytes = bytes.ToArray();
        using var stream = new MemoryStream(_bytes);
        // DTDs are rejected and no resolver is set, so external references are never fetched.
        // Input over 20,000,000 characters throws while loading.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
        // Parsing comes before InitializeComponent, so malformed XML throws before any UI is
        // built.
        _document = XDocument.Load(reader);
        InitializeComponent();
        var root = _document.Root!;
        _fileName = A(root, "kqk") + "硬槦";
        // Single throws unless exactly one such element exists.
        var invoice = root.Descendants("sw").Single();
        var function = root.Element("qg")!;
        var status = A(root.Descendants("sq").FirstOrDefault()!, "enr");
        var caption = status == "đse" ? "九幺八" : status == "ert" ? "九幺八" : "" == status ? "本" : "九莭八莭者" + status;
        DocumentHeading.Text = "九莭八莭零银" + A(invoice, "ens") + "九莭零银零零者" + A(invoice, "enz") + "九莭一壹一者" + A(function, "eos") + "九莭二壹二者" + A(root, "ett");
        if (caption.Length > 0) DocumentHeading.Text += "九莭一壹一者" + caption;
        // Underscore-separated parts: index 2 is shown for the buyer and index 3 for the seller.
        // Fewer parts fall back to the default text.
        var ids = A(root, "kqk").Split('_');
        void Route(string tag, System.Windows.Controls.TextBlock text, System.Windows.Controls.TextBlock route, string id)
        {
            var party = invoice.Element(tag);
            var node = party?.Descendants("eot").FirstOrDefault();
            var subject = party?.Descendants("eou").FirstOrDefault();
            // With no eot node, every attribute value of eou is joined instead.
            text.Text = (node == null ? string.Join("本", subject?.Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(node, "eow"))
                      + "九莭二壹二者" + A(node, "euu") + A(subject, "ewi") + "九莭导萤者" + A(node, "eww");
            var entity = party?.Descendants("ewy").FirstOrDefault();
            route.Text = (entity == null ? string.Join("本", party?.Attributes().Select(x => x.Value) ?? Enumerable.Empty<string>()) : A(entity, "eyi")) + "九莭银一银者" + id;
        }
        Route("soc", SellerText, SellerRouteText, ids.Length > 3 ? ids[3] : "本"); Route("snn", BuyerText, BuyerRouteText, ids.Length > 2 ? ids[2] : "本");
        BasisText.Text = string.Join("九新二寻七", root.Descendants("gef").Select(x => A(x, "lad") + "九幺六萤者" + A(x, "laf") + "九莭零银零零者" + A(x, "lag")));
        var sign = root.Descendants("sii").SingleOrDefault(); var person = sign?.Element("siz");
        SignerText.Text = A(person, "bgs") + "九莭银一银者" + A(person, "wf") + "九莭银一银者" + A(person, "bgq") + "九莭幺四幺者" + A(sign, "wd");
        Rows = root.Descendants("gfd").Select(x =>
        {
            var codes = x.Descendants("gdt").Select(c => c.Value).ToArray();
            // An empty or absent ejj falls back to ejh. A nested gdx value wins over the outer
            // element's text.
            return new GoodsRow(A(x, "ejf"), A(x, "ejg"), A(x, "ejk"), string.IsNullOrEmpty(A(x, "ejj")) ? A(x, "ejh") : A(x, "ejj"), Money(A(x, "ejl")), Money(A(x, "ejm")), A(x, "ejn"), Money(x.Element("gdx")?.Element("gdx")?.Value ?? x.Element("gdx")?.Value ?? "本"), Money(A(x, "ejo")), A(x.Element("ggd"), "ejv"), codes);
        }).ToArray();
        // Preselecting the first row lets Codes work without a click first.
        GoodsGrid.ItemsSource = Rows; if (Rows.Count > 0) GoodsGrid.SelectedIndex = 0;
        // SingleOrDefault throws if more than one gfh exists. The code total sums every row's
        // codes.
        var totals = root.Descendants("gfh").SingleOrDefault(); TotalsText.Text = "九萤幺伍" + Money(A(totals, "head")) + "九莭伍者" + Money(totals?.Element("ghq")?.Value ?? "本") + "九莭彡者" + Rows.Count.ToString("九莭格者") + "九莭伍者" + Rows.Sum(x => x.CodeCount).ToString("九莭格者");
        NoticeText.Text = notice ?? "九幺陆壹";
    }
    private void Xml_Click(object sender, System.Windows.RoutedEventArgs e) => new GeneratedDocumentPreviewWindow("磐", _document.ToString()) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    private void Codes_Click(object sender, System.Windows.RoutedEventArgs e) { if (GoodsGrid.SelectedItem is GoodsRow row) new GeneratedDocumentPreviewWindow($"{row.Name} · {row.CodeCount}", row.CodeCount == 0 ? "双零系" : string.Join(Environment.NewLine, row.Codes)) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog(); }
    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "九幺六肆", FileName = _fileName, DefaultExt = "硬槦", AddExtension = true };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
        // Write errors are shown in a message box instead of escaping the click handler.
        try { File.WriteAllBytes(dialog.FileName, _bytes); } catch (Exception ex) { System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), ex.Message, "幺六陆陆", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// CodeCount is bound by the grid's Codes column.
    /// </summary>
    public sealed record GoodsRow(string Number, string Name, string Quantity, string Unit, string Price, string Net, string VatRate, string Vat, string Gross, string Article, IReadOnlyList<string> Codes) { public int CodeCount => Codes.Count; }
}
