using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow
{
    /// <summary>
    /// The EDO operator's type of the UPD with marking codes, the one the marketplace page uploads
    /// as well.
    /// </summary>
    private const string UpdDocumentType = "ON_NSCHFDOPPRMARK";
    private bool _sending;

    /// <summary>
    /// The wizard's texts with an English twin (EdoCodeMatchingWindow takes them through
    /// <c>using static</c>); the interface is Russian, so the Russian one is shown.
    /// </summary>
    public static class AppText
    {
        public static string Text(string ru, string en) => ru;
        public static string Empty() => "";
    }

    /// <summary>The buyer and route a file was built for (HasCurrentSender).</summary>
    private struct SenderDraft
    {
        public string recipientInn;
        public string recipientId;
        public bool manualRoute;
    }

    /// <summary>The invoice block a signature tag is looked up under (GetSignatureTag).</summary>
    private struct QueryState
    {
        public XElement? invoice;
    }

    private static string? Attr(XElement? element, string name) => (string?)element?.Attribute(name);

    /// <summary>
    /// Checks the form before the XML is built: both parties (INN, KPP of an organisation,
    /// address, name), the number and date, the basis when it is included, the signer, and every
    /// line's name, quantity and price.
    /// </summary>
    private void ValidateForm()
    {
        ValidateLegalParty(SellerInnTextBox.Text, SellerKppTextBox.Text.Trim(), SellerAddressTextBox.Text, "продавца");
        Required(SellerNameTextBox.Text, "Наименование продавца");
        ValidateLegalParty(BuyerInnTextBox.Text, BuyerKppTextBox.Text.Trim(), BuyerAddressTextBox.Text, "покупателя");
        Required(BuyerNameTextBox.Text, "Наименование покупателя");
        Required(NumberTextBox.Text, "Номер документа");
        if (DocumentDatePicker.SelectedDate is null)
            throw new InvalidOperationException("Укажите дату документа");
        if (FunctionCombo.SelectedItem is not ComboBoxItem)
            throw new InvalidOperationException("Выберите функцию документа");
        if (IncludeBasisCheckBox.IsChecked == true)
        {
            Required(BasisNameTextBox.Text, "Основание: наименование");
            Required(BasisNumberTextBox.Text, "Основание: номер");
            if (BasisDatePicker.SelectedDate is null)
                throw new InvalidOperationException("Укажите дату документа-основания");
        }
        Required(SignerSurnameTextBox.Text, "Фамилия подписанта");
        Required(SignerNameTextBox.Text, "Имя подписанта");
        Required(SignerPositionTextBox.Text, "Должность подписанта");
        if (_products.Count == 0)
            throw new InvalidOperationException("Добавьте в документ товары с кодами маркировки");
        var line = 0;
        foreach (var product in _products)
        {
            line++;
            Required(product.Name, $"Товар в строке {line}");
            if (!TryPositiveDecimal(product.Quantity))
                throw new InvalidOperationException($"Строка {line}: количество должно быть больше нуля");
            if (!TryPositiveDecimal(product.Price))
                throw new InvalidOperationException($"Строка {line}: цена должна быть больше нуля");
        }
    }

    /// <summary>A line's quantity, price or codes changed: the totals under the grid follow.</summary>
    private void Product_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateCount();

    /// <summary>
    /// The codes window's check: each code (as the line holds it) with the reason it cannot be
    /// shipped, or that it can. A code whose format is wrong is not sent to True API.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> CheckCodesForDisplayAsync(IReadOnlyList<string> codes)
    {
        var results = new Dictionary<string, string>(StringComparer.Ordinal);
        var checkedCodes = new List<(string Code, string Ki)>();
        foreach (var code in codes.Distinct(StringComparer.Ordinal))
        {
            try { checkedCodes.Add((code, DocumentKi(code))); }
            catch (InvalidDataException exception) { results[code] = "формат: " + exception.Message; }
        }
        if (checkedCodes.Count == 0)
            return results;
        var entries = await _client!.GetCisInfoBatchAsync(checkedCodes.Select(item => item.Ki).ToList(), _productGroup,
            requireIdentificationCode: true);
        // One entry per requested code, in the order asked (as VerifyAndAddCodesAsync reads them).
        for (var index = 0; index < checkedCodes.Count; index++)
        {
            var (code, ki) = checkedCodes[index];
            var reason = index < entries.Count
                ? ShipmentReasonFor(ki, entries[index])
                : ShipmentBlockReason(null, SellerInnTextBox.Text.Trim());
            results[code] = reason ?? "можно отгружать";
        }
        return results;
    }

    private void ClearProductsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_products.Count == 0)
            return;
        // No is the default button, so Enter does not clear the document.
        if (MessageBox.Show(Window.GetWindow(this), "Убрать из документа все строки товаров и их коды?", "Товары",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        foreach (var product in _products)
            product.PropertyChanged -= Product_PropertyChanged;
        _products.Clear();
        ProductsGrid.Items.Refresh();
        UpdateCount();
        StatusText.Text = "Строки товаров убраны из документа";
    }

    /// <summary>
    /// The power of attorney's fields in the form MarketplaceUpd.ValidateDelegation reads (the
    /// marketplace UPD's ФИЛица): GUID, issue date, number when given, and the storage link in
    /// place of the issuer, in the order CheckMarketplaceDelegationBeforeSend focuses them.
    /// </summary>
    private XElement DelegationForCheck() => new("ФИЛица",
        new XAttribute("ИдДовер", MarketplaceMchdId.Text.Trim()),
        new XAttribute("ДатаВыдДовер", MarketplaceMchdDate.SelectedDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? ""),
        string.IsNullOrWhiteSpace(MarketplaceMchdNumber.Text) ? null : new XAttribute("НомДовер", MarketplaceMchdNumber.Text.Trim()),
        new XAttribute("ВыданКем", MarketplaceMchdUrl.Text.Trim()));

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sending)
            return;
        _sending = true;
        SendButton.IsEnabled = false;
        try { await SendAsync(); }
        finally
        {
            _sending = false;
            // A document that went out is not sent a second time from the same form.
            SendButton.IsEnabled = ResultId is null;
        }
    }

    /// <summary>
    /// The send: the marketplace number, the power of attorney, the buyer's route, the XML and its
    /// route check, the marketplace's own checks, the user's confirmation, the detached signature,
    /// the marketplace reservation, the upload, and then Completed with the operator's id.
    /// </summary>
    private async Task SendAsync()
    {
        var owner = Window.GetWindow(this);
        try
        {
            await EnsureMarketplaceNumberAsync();
            if (!CheckMarketplaceDelegationBeforeSend())
                return;
            var buyerRoute = SelectedBuyerRouteId();
            var draft = new SenderDraft
            {
                recipientInn = BuyerInnTextBox.Text.Trim(),
                recipientId = buyerRoute,
                manualRoute = ManualBuyerRouteCheck.IsChecked == true
            };
            var sellerRoute = SellerEdoIdTextBox.Text.Trim();
            var delegation = CaptureMarketplaceDelegation();
            var (content, fileName) = BuildXml(sellerRoute, buyerRoute);
            // The file name and its id carry the ids BuildXml wrote, the seller's as SafeId keeps it.
            ValidateUpdRoute(content, fileName, SellerInnTextBox.Text.Trim(), SafeId(sellerRoute), BuyerInnTextBox.Text.Trim(), buyerRoute);
            if (_marketplaceSourceKey is not null)
            {
                // Only codes of the report that passed its check go out, and only under the
                // connection the report was checked with.
                if (_products.SelectMany(static product => product.Codes).Any(code => _marketplaceCodes?.Contains(code) != true))
                    throw new InvalidOperationException("в документе есть коды, которых нет среди проверенных кодов отчёта маркетплейса");
                if (_marketplaceConnectionValid?.Invoke() != true)
                    throw new InvalidOperationException("подключение сменилось после проверки отчёта, проверьте отчёт заново");
            }
            var question = $"УПД № {NumberTextBox.Text.Trim()} от {DocumentDatePicker.SelectedDate:dd.MM.yyyy}\n"
                + $"Продавец ИНН {SellerInnTextBox.Text.Trim()} · покупатель ИНН {draft.recipientInn}, маршрут {buyerRoute}\n"
                + $"Строк: {_products.Count}, кодов маркировки: {_products.Sum(static product => product.Codes.Count)}\n"
                + $"Подписант: {SignerSurnameTextBox.Text.Trim()} {SignerNameTextBox.Text.Trim()} {SignerPatronymicTextBox.Text.Trim()}\n\n"
                + "Подписать ЭП и отправить УПД покупателю?";
            // No is the default button, so Enter does not send.
            if (MessageBox.Show(owner, question, "Отправка УПД", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                StatusText.Text = "Отправка отменена, документ не подписан.";
                return;
            }
            // The file goes to the buyer and route it was built for, or not at all.
            if (!HasCurrentSender(ref draft))
                throw new InvalidOperationException("покупатель или маршрут изменились, отправьте документ ещё раз");
            StatusText.Text = "Подписываю УПД...";
            // The signature is detached, so the operator receives exactly the bytes built and checked.
            var signature = Signing.SignBytes(_thumbprint, content, detached: true);
            if (_marketplaceSourceKey is not null)
                _marketplaceAttempt = MarketplaceSubmissionGuard.Reserve(_marketplaceSourceKey, fileName, null,
                    previous => MarketplaceRepeatConfirmation.Ask(this, previous));
            StatusText.Text = "Отправляю УПД оператору ЭДО...";
            var id = await _client!.UploadEdoXmlAsync(UpdDocumentType, content, fileName, signature);
            // The reservation is completed only once the operator returned an id; an upload that
            // throws leaves it open, so the same report is not sent twice unasked.
            if (_marketplaceAttempt is not null)
            {
                MarketplaceSubmissionGuard.Complete(_marketplaceAttempt, id);
                _marketplaceAttempt = null;
            }
            var delegationNote = RememberSentDelegation(id, delegation);
            ResultId = id;
            StatusText.Text = "УПД отправлен, идентификатор " + id + "." + (string.IsNullOrEmpty(delegationNote) ? "" : " " + delegationNote);
            Completed?.Invoke(id);
        }
        catch (ApiException ex) when (_marketplaceAttempt is not null && EdoUploadRejectedException.IsSchemaRejection(AnswerJson(ex.Message)))
        {
            // The operator refused the file's form: the attempt is marked so, which frees the
            // report to be sent again once the document is mended.
            MarketplaceSubmissionGuard.RejectSchema(_marketplaceAttempt, ex.Message);
            _marketplaceAttempt = null;
            StatusText.Text = "Оператор ЭДО не принял УПД по формату. Исправьте документ и отправьте ещё раз.";
            MessageBox.Show(owner, AppErrorLog.ForUser(ex), "УПД не принят", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Отправка отменена.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "УПД не отправлен: " + ex.Message;
            MessageBox.Show(owner, AppErrorLog.ForUser(ex), "Отправка УПД", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The operator's answer inside the client's error text (TrueApiClient keeps an answer it
    /// cannot name a message in as it came, after its "ответила ошибкой N: ").
    /// </summary>
    private static string AnswerJson(string message)
    {
        var start = message.IndexOf('{');
        return start < 0 ? "" : message[start..];
    }
}
