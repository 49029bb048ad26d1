/*
 * Handles the marketplace side of the document wizard: filling in the buyer, choosing the buyer's
 * EDO route, the optional MCHD (power of attorney) block, and reserving a UPD number that does not
 * repeat. FindMarketplaceBuyerAsync gathers buyer candidates from several sources and stops early
 * if a newer search has started. It also passes the subscriber id to SetDirectoryRoute.
 * RefreshBuyerRoutes merges the route fields into the operator combo and the EDO id box. MCHD
 * details are restored, checked before sending, captured and saved per seller INN and certificate
 * thumbprint. Number assignment runs as one shared task that history checks can retry.
 */
#pragma warning disable CS8632
using System.IO;
using System.Windows;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Incremented by every buyer search; each await compares its captured value with this field,
    /// so results from an older search are dropped once a newer one starts.
    /// </summary>
    int _marketplaceBuyerRequest;
    Func<string, Task<EdoSubscriber>>? _buyerSubscriber;
    /// <summary>
    /// Optional lookups that replace the client calls; when one is null, the client or _fns is used
    /// instead.
    /// </summary>
    Func<string, Task<EdoPartyCandidate?>>? _buyerDetails, _buyerLegal;
    /// <summary>
    /// ManualMchd_Changed compares StatusText with this exact string, so it clears only this
    /// message.
    /// </summary>
    const string MchdRequiredStatus = "Для отправки заполните реквизиты МЧД. Коды и товары сохранены в форме.";
    /// <summary>
    /// Once assigned, the number is kept and replaced only when the document history already
    /// contains it.
    /// </summary>
    string? _reservedUpdNumber;
    /// <summary>
    /// The in-flight assignment, shared by concurrent callers; it is set back to null when it
    /// finishes so a later call can try again.
    /// </summary>
    Task? _numberLoading;
    Func<Task<List<EdoDocumentItem>>>? _numberHistory;
    /// <summary>
    /// Route sources: _sentRoute comes from send history, _directoryRoute from the subscriber
    /// directory, _pickedRoute from the user, and _savedPreset is stored per seller/buyer pair.
    /// Selection prefers picked, then sent, then the saved preset.
    /// </summary>
    string? _sentRoute, _directoryRoute, _pickedRoute, _savedPreset;
    CancellationTokenSource? _routeLookup;
    Task? _routeTask;
    /// <summary>
    /// _updatingRoute blocks re-entry, because writing the EDO id box raises TextChanged, which
    /// calls RefreshBuyerRoutes again.
    /// </summary>
    bool _retryRoute, _updatingRoute;
    readonly TrueApiClient? _client;
    readonly string _thumbprint, _productGroup, _authorityCode;
    readonly List<EdoPartyCandidate> _knownParties = new();
    /// <summary>
    /// Set to true only while RestoreMarketplaceBuyer writes the buyer fields.
    /// </summary>
    bool _applyingBuyer;
    string? _marketplaceSourceKey, _marketplaceAttempt;
    string? _marketplaceBuyerInn;
    Func<bool>? _marketplaceConnectionValid;
    readonly SignerProfile _certificateSigner;
    HashSet<string>? _marketplaceCodes;
    Task? _sellerLoading;
    Func<string, Task<EdoSubscriber>>? _sellerSubscriber;
    Func<string, Task<EdoPartyCandidate?>>? _sellerDetails;
    /// <summary>
    /// Only the INN is trimmed; the other fields are taken exactly as typed.
    /// </summary>
    EdoPartyCandidate CurrentBuyer() => new(BuyerInnTextBox.Text.Trim(), BuyerKppTextBox.Text, BuyerNameTextBox.Text,
        BuyerEdoIdTextBox.Text, BuyerAddressTextBox.Text);
    /// <summary>
    /// Complete means a non-blank name and address plus either a 12-character INN or a 9-character
    /// KPP; for example, a 10-character INN with an empty KPP is incomplete.
    /// </summary>
    static bool CompleteBuyer(EdoPartyCandidate p)
        => !string.IsNullOrWhiteSpace(p.Name) && !string.IsNullOrWhiteSpace(p.Address) && (p.Inn?.Length == 12 || p.Kpp?.Length == 9);
    void RestoreMarketplaceBuyer()
    {
        var inn = BuyerInnTextBox.Text.Trim();
        // The stored buyer is tried first, then any complete known party with the same INN; if
        // neither matches the typed INN, nothing changes.
        var memory = _loadBuyer.Invoke(inn)
            ?? _knownParties.FirstOrDefault(x => x.Inn == inn && CompleteBuyer(x));
        if (memory?.Inn != inn) return;
        _applyingBuyer = true;
        try
        {
            BuyerNameTextBox.Text = memory.Name ?? "";
            BuyerKppTextBox.Text = memory.Kpp ?? "";
            BuyerAddressTextBox.Text = memory.Address ?? "";
            BuyerEdoIdTextBox.Text = memory.EdoId ?? "";
            BuyerCandidateCombo.ItemsSource = new[] { memory };
            BuyerCandidateCombo.SelectedIndex = 0;
        }
        finally { _applyingBuyer = false; }
        BuyerStatusText.Text = "Покупатель восстановлен из защищенной памяти. Проверьте реквизиты перед подписанием.";
    }
    void RememberMarketplaceBuyer()
    {
        var buyer = CurrentBuyer();
        // Saved only in marketplace mode, only for the marketplace buyer INN, and only when the
        // buyer is complete.
        if (_marketplaceSourceKey is not null && buyer.Inn == _marketplaceBuyerInn && CompleteBuyer(buyer))
            _rememberBuyer.Invoke(buyer);
    }
    async Task FindMarketplaceBuyerAsync()
    {
        _buyerSearchTimer.Stop();
        var request = ++_marketplaceBuyerRequest;
        var inn = BuyerInnTextBox.Text.Trim();
        // Searches only when the typed INN is the marketplace buyer INN and passes normalization.
        if (inn != _marketplaceBuyerInn || !InputValidation.TryNormalizeInn(inn, out var _)) return;
        var original = CurrentBuyer();
        BuyerStatusText.Text = "Ищем покупателя и адрес для печатного УПД...";
        try
        {
            var subscriberTask = _buyerSubscriber?.Invoke(inn) ?? _client!.GetEdoSubscriberAsync(inn);
            var subscriber = await subscriberTask;
            if (request != _marketplaceBuyerRequest) return;
            // A subscriber with a blank INN is accepted; a different INN throws, and the outer
            // catch shows that as a status message.
            if (!string.IsNullOrWhiteSpace(subscriber.Inn) && subscriber.Inn != inn)
                throw new InvalidOperationException("идентификатор маршрута относится к другому ИНН");
            SetDirectoryRoute(subscriber.Id);
            var choices = new List<EdoPartyCandidate>();
            // The original is added first only when complete, so it wins over found details that
            // have the same KPP and address.
            if (CompleteBuyer(original)) choices.Add(original);
            try
            {
                var detailsTask = _buyerDetails?.Invoke(inn) ?? _client!.FindEdoPartyDetailsAsync(inn, true);
                var details = await detailsTask;
                if (request != _marketplaceBuyerRequest) return;
                if (details?.Inn == inn) choices.Add(details);
            }
            catch
            {
                // A failed details lookup is ignored, and the search goes on to known parties and
                // the registry fallback.
                if (request != _marketplaceBuyerRequest) return;
            }
            choices.AddRange(_knownParties.Where(x => x.Inn == inn));
            // The registry is queried only when no candidate so far is complete.
            if (!choices.Any(CompleteBuyer))
            {
                BuyerStatusText.Text = "В кабинете оператора полного адреса нет, поэтому ищем в открытом реестре ФНС...";
                try
                {
                    EdoPartyCandidate? legal;
                    if (_buyerLegal is not null) legal = await _buyerLegal(inn);
                    else
                    {
                        var company = await _fns.FindLegalEntityAsync(inn);
                        legal = company is null ? null
                            : new EdoPartyCandidate(inn, company.Kpp, company.Name, subscriber.Id, company.Address);
                    }
                    if (request != _marketplaceBuyerRequest) return;
                    if (legal?.Inn == inn) choices.Add(legal);
                }
                catch { if (request != _marketplaceBuyerRequest) return; }
            }
            if (request != _marketplaceBuyerRequest) return;
            // EdoId is left out of the comparison because SetDirectoryRoute above can rewrite the
            // EDO id box; any other edit made during the awaits cancels the result.
            if (CurrentBuyer() with { EdoId = original.EdoId } != original)
            {
                BuyerStatusText.Text = "Покупатель изменился во время поиска. Проверьте новые реквизиты и найдите адрес еще раз.";
                return;
            }
            // The original and a subscriber-based candidate are always added as last-resort
            // choices, even when incomplete.
            choices.Add(original);
            choices.Add(new EdoPartyCandidate(inn, null, subscriber.Name, subscriber.Id, subscriber.AddressSummary));
            // Keeps only candidates with the same INN, uses the subscriber id as EdoId when it is
            // non-blank, and fills blank names. The stable sort puts complete candidates first;
            // grouping by "KPP|Address" then keeps the first of each. For example, a complete
            // original and details with the same KPP and address give one entry: the original.
            var deduplicated = choices
                .Where(x => x.Inn == inn)
                .Select(x => x with { EdoId = string.IsNullOrWhiteSpace(subscriber.Id) ? x.EdoId : subscriber.Id,
                    Name = string.IsNullOrWhiteSpace(x.Name) ? subscriber.Name : x.Name })
                .OrderByDescending(CompleteBuyer)
                .GroupBy(x => x.Kpp + "|" + x.Address)
                .Select(x => x.First())
                .ToList();
            BuyerCandidateCombo.ItemsSource = deduplicated;
            BuyerCandidateCombo.SelectedIndex = 0;
            BuyerCandidateCombo.IsDropDownOpen = false;
            BuyerStatusText.Text = CompleteBuyer(CurrentBuyer())
                ? "Реквизиты покупателя найдены. Проверьте их и выберите маршрут."
                : "Полный адрес не удалось найти автоматически. Введите его вручную или оставьте форму без печати.";
        }
        catch (Exception ex)
        {
            // Errors from a search that has since been replaced are not shown.
            if (request == _marketplaceBuyerRequest)
                BuyerStatusText.Text = $"Не удалось найти покупателя: {ex.Message} Можно заполнить реквизиты вручную.";
        }
    }
    /// <summary>
    /// Needed only in marketplace mode, with authority code "1", when the manual MCHD box is
    /// checked.
    /// </summary>
    bool NeedsMarketplaceDelegation => _marketplaceSourceKey is not null && _authorityCode == "1" &&
        ManualMchdCheckBox.IsChecked == true;
    void RestoreMarketplaceDelegation()
    {
        if (_marketplaceSourceKey is null || _authorityCode != "1") return;
        try
        {
            // Saved details are keyed by seller INN and certificate thumbprint; any read failure
            // goes to the catch below.
            var saved = _loadDelegation.Invoke(SellerInnTextBox.Text.Trim(), _thumbprint);
            if (saved is null) return;
            MarketplaceMchdId.Text = saved.Id;
            MarketplaceMchdDate.SelectedDate = saved.IssueDate;
            MarketplaceMchdNumber.Text = saved.Number;
            MarketplaceMchdUrl.Text = saved.StorageUrl;
            MchdValidationText.Text = "Последние реквизиты МЧД восстановлены и будут проверены при отправке.";
        }
        catch { MchdValidationText.Text = "Сохраненную МЧД нельзя прочитать. Проверьте реквизиты вручную."; }
    }
    void ShowMarketplaceDelegation_Click(object sender, RoutedEventArgs e)
    {
        DocumentDetails.IsExpanded = true;
        DetailsTabs.SelectedItem = DelegationTab;
        DocumentDetails.UpdateLayout();
        MarketplaceMchdPanel.BringIntoView();
        ManualMchdCheckBox.Focus();
    }
    void ManualMchd_Changed(object? sender, RoutedEventArgs? e)
    {
        // Null while the XAML is still loading, when the checkbox event can already fire.
        if (ManualMchdFields is null) return;
        ManualMchdFields.Visibility = ManualMchdCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The label describes the opposite state: a checked manual block turns the reminder off.
        MchdReminder.Content = ManualMchdCheckBox.IsChecked == true
            ? "Предупредить о МЧД при отправке: не включено"
            : "Предупреждать о МЧД при отправке: включено";
        MchdValidationText.Text = "";
        if (StatusText.Text == MchdRequiredStatus)
            StatusText.Text = "Черновик не изменился. Можно продолжить редактирование.";
    }
    /// <summary>Validates the separate MCHD block before any irreversible send request.</summary>
    bool CheckMarketplaceDelegationBeforeSend()
    {
        // Returns true at once when no delegation is needed, so sending is not blocked.
        if (!NeedsMarketplaceDelegation) return true;
        try
        {
            MarketplaceUpd.ValidateDelegation(DelegationForCheck());
            MchdValidationText.Text = "";
            return true;
        }
        catch (InvalidDataException)
        {
            MchdValidationText.Text = "Проверьте реквизиты МЧД: GUID, дату выдачи, номер и ссылку сохранения.";
            StatusText.Text = MchdRequiredStatus;
            DocumentDetails.IsExpanded = true;
            DetailsTabs.SelectedItem = DelegationTab;
            DocumentDetails.UpdateLayout();
            MarketplaceMchdPanel.BringIntoView();
            // Focuses the first field that fails a simple local check, in this order: GUID in "D"
            // format and not empty, date not in the future, number at most 50 characters.
            // Otherwise the URL field gets focus.
            if (!Guid.TryParseExact(MarketplaceMchdId.Text.Trim(), "D", out var id) || id == Guid.Empty)
                MarketplaceMchdId.Focus();
            else if (MarketplaceMchdDate.SelectedDate is not { } issueDate
                || issueDate > DateTime.Today)
                MarketplaceMchdDate.Focus();
            else if (MarketplaceMchdNumber.Text.Trim().Length > 50)
                MarketplaceMchdNumber.Focus();
            else MarketplaceMchdUrl.Focus();
            return false;
        }
    }
    /// <summary>
    /// Returns null when no delegation is needed; otherwise it assumes a date is selected.
    /// </summary>
    Settings.EdoDelegation? CaptureMarketplaceDelegation() => !NeedsMarketplaceDelegation ? null
        : new(MarketplaceMchdId.Text.Trim(), MarketplaceMchdDate.SelectedDate!.Value,
            MarketplaceMchdNumber.Text.Trim(), MarketplaceMchdUrl.Text.Trim());
    string? RememberSentDelegation(string? resultId, Settings.EdoDelegation? sent)
    {
        // Returns an empty string when nothing was sent or there was no delegation, so the caller
        // can append the text unchanged.
        if (string.IsNullOrWhiteSpace(resultId) || sent is null) return "";
        try
        {
            _saveDelegation.Invoke(SellerInnTextBox.Text.Trim(), _thumbprint, sent);
            return "Реквизиты МЧД сохранены в Windows DPAPI для пометки СЧФДОП.";
        }
        catch { return "УПД отправлен, но сохранить реквизиты МЧД не удалось. Для СЧФДОП укажите их вручную."; }
    }
    async Task LoadMarketplaceNumberAsync()
    {
        // Skipped outside marketplace mode or when a number is already reserved.
        if (_marketplaceSourceKey is null || _reservedUpdNumber is not null)
            return;
        try { await EnsureMarketplaceNumberAsync(); }
        catch (Exception ex) { StatusText.Text = "УПД открыт, но номер СФ/УИ пока нельзя проверить: " + ex.Message + " Загрузите файл с номером вручную или повторите позже."; }
    }
    /// <summary>
    /// ??= makes callers share the running task instead of starting a second assignment.
    /// </summary>
    Task EnsureMarketplaceNumberAsync() => _marketplaceSourceKey is null ? Task.CompletedTask
        : _numberLoading ??= AssignMarketplaceNumberAsync();
    async Task AssignMarketplaceNumberAsync()
    {
        // Yielding first lets ??= store the task before the finally block clears it; without it, a
        // body that finished synchronously would leave a completed task stored and block retries.
        await Task.Yield();
        var source = _marketplaceSourceKey!;
        // The seller scope is captured here so a seller change during the history request can be
        // detected.
        var scope = Settings.EnvironmentOrganisationKey(SellerInnTextBox.Text.Trim());
        try
        {
            StatusText.Text = "Проверяем в системе Честный ЗНАК УПД и СЧФДОП на выбранном периоде, чтобы не повторить номер...";
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The two-minute timeout applies only to the client call, not to the injected
            // delegate.
            var numberHistoryTask = _numberHistory?.Invoke() ?? _client!.GetAllEdoDocumentsAsync(cancellation: timeout.Token);
            var history = await numberHistoryTask;
            // After the await, the result is discarded if the connection is no longer valid, the
            // source changed, or the seller scope changed.
            if (_marketplaceConnectionValid?.Invoke() != true || _marketplaceSourceKey != source
                || scope != Settings.EnvironmentOrganisationKey(SellerInnTextBox.Text.Trim()))
                throw new InvalidOperationException("период и подключение уже изменились");
            // A new number is reserved when none exists or when a trimmed history number equals
            // the reserved one; every history number is passed to the reservation.
            if (_reservedUpdNumber is null || history.Any(d => d.Number?.Trim() == _reservedUpdNumber))
                _reservedUpdNumber = _reserveUpdNumber.Invoke(scope, history.Select(d => d.Number));
            NumberTextBox.Text = _reservedUpdNumber;
            StatusText.Text = "Проверка номера завершена, номер назначен до подписания: " + _reservedUpdNumber;
        }
        finally { _numberLoading = null; }
    }
    /// <summary>
    /// Throws unless the file name is ИдФайл plus ".xml" and ИдФайл starts with "ON_NSCHFDOPPR_" +
    /// buyerId + "_" + sellerId + "_". For example, buyer "B1" and seller "S1" give the prefix
    /// "ON_NSCHFDOPPR_B1_S1_". The legal or individual INN under each ИдСв must also match the
    /// seller and buyer INN.
    /// </summary>
    static void ValidateUpdRoute(byte[] bytes, string fileName, string sellerInn, string sellerId, string buyerInn, string buyerId)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var root = System.Xml.Linq.XDocument.Load(stream).Root;
        var numerator = (string?)root?.Attribute("ИдФайл");
        var invoice = root?.Element("Документ")?.Element("СчФактДоп");
        var seller = invoice?.Element("СвПрПер")?.Element("ИдСв")?.Elements().FirstOrDefault();
        var buyer = invoice?.Element("СвПокуп")?.Element("ИдСв")?.Elements().FirstOrDefault();
        if (numerator is null || fileName != numerator + ".xml" ||
            !numerator.StartsWith("ON_NSCHFDOPPR_" + buyerId + "_" + sellerId + "_", StringComparison.Ordinal)
            || (Attr(seller, "ИННЮЛ") ?? Attr(seller, "ИННФЛ")) != sellerInn || (Attr(buyer, "ИННЮЛ") ?? Attr(buyer, "ИННФЛ")) != buyerInn)
            throw new InvalidOperationException("выбранный поставщик не соответствует выбранному отправителю");
    }
    void ResetRouteLookup()
    {
        // Cancelling and clearing the lookup makes the next LoadSentRouteAsync start a fresh one.
        _routeLookup?.Cancel();
        _routeLookup = null;
        _routeTask = null;
    }
    Task LoadSentRouteAsync()
    {
        // Refreshing first resets route state if the INN changed, which clears _routeTask before
        // the check below.
        RefreshBuyerRoutes();
        if (_routeTask is not null && !_retryRoute) return _routeTask;
        // No lookup without a client, when the wizard scope differs from the cache scope, or for
        // an INN that fails normalization.
        if (_client is null || _wizardScope != EnvironmentMode.CacheScope
            || !InputValidation.TryNormalizeInn(_routeInn, out var inn))
            return Task.CompletedTask;
        var source = new CancellationTokenSource();
        _routeLookup = source;
        _retryRoute = false;
        return _routeTask = EdoActions.LoadSentRouteAsync(_client, _routeInn, inn, route =>
        {
            // Results from a lookup that has since been replaced or reset are ignored.
            if (_routeLookup == source)
            {
                _sentRoute = route;
                RefreshBuyerRoutes();
            }
        }, source.Token);
    }
    void SetDirectoryRoute(string? id)
    {
        RefreshBuyerRoutes();
        // An id is kept only when it has no manual format error; the refresh before this may have
        // cleared the old value after an INN change.
        _directoryRoute = id is not null && BuyerEdoRoute.ManualFormatError(id) is null ? id : null;
        RefreshBuyerRoutes();
    }
    void RefreshBuyerRoutes()
    {
        if (BuyerOperatorCombo is null || BuyerEdoIdTextBox is null || _updatingRoute)
            return;
        var inn = BuyerInnTextBox.Text.Trim();
        _updatingRoute = true;
        try
        {
            // A changed INN cancels the lookup, clears every route source and reloads the saved
            // preset for this seller/buyer pair.
            if (_routeInn != inn)
            {
                ResetRouteLookup();
                _routeInn = inn;
                _sentRoute = _directoryRoute = _pickedRoute = null;
                _savedPreset = InputValidation.TryNormalizeInn(inn, out _) && _loadBuyerRoute is not null
                    ? _loadBuyerRoute(SellerInnTextBox.Text.Trim(), inn) : null;
            }
            var routes = BuyerEdoRoute.Presets(inn).ToList();
            if (_sentRoute is { } sent)
            {
                // A route found in the send history moves to the top, labelled as coming from the
                // UPD history.
                routes.RemoveAll(r => r.Id == sent);
                routes.Insert(0, new BuyerEdoRoute(BuyerEdoRoute.OperatorLabel(sent) + " по истории УПД", sent));
            }
            // The directory route is added only when there are no presets or there is a sent
            // route, and only when it is not already listed.
            if (_directoryRoute is { } dir && (routes.Count == 0 || _sentRoute is not null) && routes.All(r => r.Id != dir))
                routes.Add(new BuyerEdoRoute(BuyerEdoRoute.OperatorLabel(dir) + " по справочнику", dir));
            // The list is replaced only when it differs element by element, so an unchanged list
            // is not rebound.
            if (BuyerOperatorCombo.ItemsSource as IReadOnlyList<BuyerEdoRoute> is not { } old
                || !routes.SequenceEqual(old))
                BuyerOperatorCombo.ItemsSource = routes;
            BuyerOperatorCombo.SelectedItem = routes.FirstOrDefault(x => x.Id == (_pickedRoute ?? _sentRoute ?? _savedPreset));
            var manual = ManualBuyerRouteCheck?.IsChecked == true;
            BuyerOperatorCombo.Visibility = !manual && routes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BuyerEdoIdTextBox.Visibility = !manual && routes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Writing the box raises TextChanged, which _updatingRoute blocks from recursing.
            if (BuyerOperatorCombo.SelectedItem is BuyerEdoRoute selected)
                BuyerEdoIdTextBox.Text = selected.Id;
            else BuyerEdoIdTextBox.Clear();
            if (CompactRouteButton is not null)
                CompactRouteButton.Content = manual ? "изменить маршрут" : ((BuyerOperatorCombo.SelectedItem as BuyerEdoRoute)?.Name ?? "выбрать - обязательно");
            if (RouteHint is not null)
                RouteHint.Text = manual ? "ручной идентификатор"
                    : (BuyerOperatorCombo.SelectedItem as BuyerEdoRoute)?.Name ?? "выберите маршрут перед отправкой";
        }
        finally { _updatingRoute = false; }
    }
    void BuyerEdoIdTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshBuyerRoutes();
    void EditBuyerRoute_Click(object sender, RoutedEventArgs e)
    {
        DocumentDetails.IsExpanded = true;
        DetailsTabs.SelectedIndex = 0;
        // Focus goes to the manual id, then the operator list if it has items, and otherwise to
        // the buyer INN.
        if (ManualBuyerRouteCheck.IsChecked == true) ManualBuyerIdTextBox.Focus();
        else if (BuyerOperatorCombo.Items.Count > 0) BuyerOperatorCombo.Focus();
        else BuyerInnTextBox.Focus();
    }
    void ManualBuyerRoute_Changed(object sender, RoutedEventArgs e)
    {
        var manual = ManualBuyerRouteCheck.IsChecked == true;
        ManualBuyerIdTextBox.Visibility = ManualBuyerRouteStatus.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        RefreshBuyerRoutes();
        // The status update and focus happen only when manual entry is switched on.
        if (manual) { UpdateManualRouteStatus(); ManualBuyerIdTextBox.Focus(); }
    }
}
