/*
 * Fills the seller and buyer parts of an EDO document wizard from several lookup sources, and
 * loads marking codes from Excel files, a code pool or pasted text. Seller loading walks its
 * sources in a fixed order, and each source mostly fills only boxes that are still blank, so
 * earlier sources win. Buyer search gathers candidates from several sources, removes duplicates,
 * ranks them and shows them in a combo; picking one writes the buyer fields while the
 * _applyingBuyer flag is set. After each awaited lookup the INN box is read again, and the result
 * is dropped if the user has typed a different INN meanwhile.
 */
using System.Net;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow
{
    /// <summary>
    /// Sources run in this order: the _loadSeller delegate, participant info, the EDO subscriber,
    /// the _knownParties cache, party details, then the FNS registry. Failures of the earlier
    /// sources are swallowed. A failing FNS lookup ends the method with its message and skips
    /// RememberSeller.
    /// </summary>
    private async Task LoadSellerCoreAsync(string sellerInn)
    {
        StatusText.Text = "Заполняю продавца из ГИС МТ и профиля Эдо...";
        var knownSeller = _loadSeller(sellerInn);
        // The null-conditional comparison is false when no seller is known, so a null result is
        // skipped without a separate check.
        if (knownSeller?.Inn == sellerInn)
        {
            if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
                SellerAddressTextBox.Text = knownSeller.Address ?? "";
            if (string.IsNullOrWhiteSpace(SellerKppTextBox.Text))
                SellerKppTextBox.Text = knownSeller.Kpp ?? "";
            if (string.IsNullOrWhiteSpace(SellerNameTextBox.Text))
                SellerNameTextBox.Text = knownSeller.Name ?? "";
            if (string.IsNullOrWhiteSpace(SellerEdoIdTextBox.Text))
                SellerEdoIdTextBox.Text = knownSeller.EdoId ?? "";
        }
        try
        {
            var participant = await _client.GetParticipantInfoAsync(sellerInn);
            // The seller INN was edited during the request, so this result belongs to another
            // company; the method ends without calling RememberSeller.
            if (SellerInnTextBox.Text.Trim() != sellerInn) return;
            if (string.IsNullOrWhiteSpace(SellerNameTextBox.Text))
                SellerNameTextBox.Text = participant?.Name ?? "";
        }
        catch { }
        try
        {
            // An injected _sellerSubscriber delegate takes precedence; when it is null, the ??
            // falls back to the client's own subscriber lookup.
            var subscriber = await (_sellerSubscriber?.Invoke(sellerInn)
                ?? _client.GetEdoSubscriberAsync(sellerInn));
            if (SellerInnTextBox.Text.Trim() != sellerInn) return;
            // The exception is caught by the empty catch below, so a profile with another INN
            // changes no field, not even the EDO id.
            if (!string.IsNullOrWhiteSpace(subscriber.Inn) && subscriber.Inn != sellerInn)
                throw new InvalidOperationException("Профиль Эдо принадлежит другой компании");
            // Unlike the other fields, the EDO id is always overwritten by the subscriber's id,
            // even if a value was already there.
            SellerEdoIdTextBox.Text = subscriber.Id ?? "";
            if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
                SellerAddressTextBox.Text = string.IsNullOrWhiteSpace(subscriber.LegalAddress)
                    ? subscriber.Address ?? ""
                    : subscriber.LegalAddress;
            if (string.IsNullOrWhiteSpace(SellerNameTextBox.Text))
                SellerNameTextBox.Text = subscriber.Name ?? "";
        }
        catch { }
        // Only cached entries that have an address count, so an entry with just a KPP is not used
        // here.
        var cached = _knownParties.FirstOrDefault(p =>
            p.Inn == sellerInn && !string.IsNullOrWhiteSpace(p.Address));
        if (cached is not null)
        {
            if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
                SellerAddressTextBox.Text = cached.Address ?? "";
            if (string.IsNullOrWhiteSpace(SellerKppTextBox.Text))
                SellerKppTextBox.Text = cached.Kpp ?? "";
        }
        // A 10-digit INN also needs a KPP. For example, a 12-digit INN whose address is filled
        // skips this lookup, while a 10-digit INN with an address but no KPP still runs it.
        if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text)
            || (sellerInn.Length == 10 && string.IsNullOrWhiteSpace(SellerKppTextBox.Text)))
        {
            try
            {
                var seller = await (_sellerDetails?.Invoke(sellerInn)
                    ?? _client.FindEdoPartyDetailsAsync(sellerInn, false));
                if (SellerInnTextBox.Text.Trim() != sellerInn) return;
                if (seller?.Inn == sellerInn)
                {
                    if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
                        SellerAddressTextBox.Text = seller.Address ?? "";
                    if (string.IsNullOrWhiteSpace(SellerKppTextBox.Text))
                        SellerKppTextBox.Text = seller.Kpp ?? "";
                }
            }
            catch { }
        }
        // The EGRUL registry is queried only for 10-digit INNs, and only while address, KPP or
        // name is still blank.
        if (sellerInn.Length == 10
            && (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text)
                || string.IsNullOrWhiteSpace(SellerKppTextBox.Text)
                || string.IsNullOrWhiteSpace(SellerNameTextBox.Text)))
        {
            try
            {
                StatusText.Text = "Ищу продавца в реестре ЕГРЮЛ ФНС...";
                var org = await _fns.FindLegalEntityAsync(sellerInn);
                if (SellerInnTextBox.Text.Trim() != sellerInn) return;
                if (org?.Inn == sellerInn)
                {
                    if (string.IsNullOrWhiteSpace(SellerAddressTextBox.Text))
                        SellerAddressTextBox.Text = org.Address ?? "";
                    if (string.IsNullOrWhiteSpace(SellerKppTextBox.Text))
                        SellerKppTextBox.Text = org.Kpp ?? "";
                    if (string.IsNullOrWhiteSpace(SellerNameTextBox.Text))
                        SellerNameTextBox.Text = org.Name ?? "";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "ФНС: " + ex.Message;
                // Leaves the FNS error visible in the status bar instead of the summary below, and
                // the seller is not remembered.
                return;
            }
        }
        // The summary checks only the address; a missing KPP or name still reports the seller as
        // filled.
        StatusText.Text = string.IsNullOrWhiteSpace(SellerAddressTextBox.Text)
            ? "Заполните адрес продавца: ЕГРЮЛ вернул пустой адрес"
            : "Данные продавца заполнены";
        RememberSeller();
    }
    private async void FindBuyerButton_Click(object sender, RoutedEventArgs e) =>
        await FindBuyerAsync();
    private async void BuyerInnTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter starts a search; marking the key handled keeps other handlers from also
        // acting on it.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        await FindBuyerAsync();
    }
    /// <summary>
    /// Any edit of the buyer INN drops the previous route, candidates and EDO id, because they
    /// belonged to the old INN.
    /// </summary>
    private void BuyerInnTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ManualBuyerRouteCheck.IsChecked = false;
        ManualBuyerIdTextBox.Clear();
        BuyerCandidateCombo.ItemsSource = null;
        BuyerEdoIdTextBox.Clear();
        RefreshBuyerRoutes();
        // The timer is stopped before the _applyingBuyer check, so a text change made while a
        // candidate is being applied also cancels a pending search.
        _buyerSearchTimer.Stop();
        if (_applyingBuyer) return;
        var length = BuyerInnTextBox.Text.Trim().Length;
        // The search starts only at a plausible INN length: 10 or 12 trimmed characters start the
        // timer, and 11 does not.
        if (length is 10 or 12) _buyerSearchTimer.Start();
    }
    /// <summary>
    /// The sent-route load and the buyer lookup run at the same time, and the returned task
    /// finishes when both have finished. A set _marketplaceSourceKey selects the marketplace
    /// lookup.
    /// </summary>
    private Task FindBuyerAsync(bool silentInvalid = false) => Task.WhenAll(
        LoadSentRouteAsync(),
        _marketplaceSourceKey is null
            ? FindBuyerLegacyAsync(silentInvalid)
            : FindMarketplaceBuyerAsync());
    private async Task FindBuyerLegacyAsync(bool silentInvalid = false)
    {
        // Stops a pending timer so a search started by button or Enter is not followed by a second
        // one.
        _buyerSearchTimer.Stop();
        var inn = BuyerInnTextBox.Text.Trim();
        if (!InputValidation.TryNormalizeInn(inn, out inn!))
        {
            // With silentInvalid set, an invalid INN is ignored without a message box.
            if (!silentInvalid) MessageBox.Show(Window.GetWindow(this), WizardStrings.NeedInnTenOrTwelve, WizardStrings.NoInn);
            return;
        }
        StatusText.Text = "Ищу покупателя в справочнике операторов ЭДО ГИС МТ...";
        try
        { var subscriber = await _client.GetEdoSubscriberAsync(inn);
            if (!string.Equals(BuyerInnTextBox.Text.Trim(), inn, StringComparison.Ordinal)) return;
            SetDirectoryRoute(subscriber.Id);
            // Candidates are collected in this order: known parties, the subscriber's address
            // summary, the saved party, party details, then FNS. The order matters for the ranking
            // below.
            var local = _knownParties.Where(p => p.Inn == inn).ToList();
            if (!string.IsNullOrWhiteSpace(subscriber.AddressSummary))
                local.Add(new EdoPartyCandidate(inn, null, subscriber.Name, subscriber.Id, subscriber.AddressSummary));
            var saved = Settings.LoadEdoParty(inn);
            if (saved != null) local.Add(saved);
            try
            {
                var details = await _client.FindEdoPartyDetailsAsync(inn, true);
            if (details is not null) local.Add(details);
            }
            catch { }
            try
            {
                StatusText.Text = "Дополняю юрлицо ЕГРЮЛ/ФНС...";
                var org = await _fns.FindLegalEntityAsync(inn);
                // The FNS entry is given the subscriber's EDO id. An FNS failure only changes the
                // status, and the other candidates are still shown.
                if (org != null) local.Add(new EdoPartyCandidate(inn, org.Kpp, org.Name, subscriber.Id, org.Address));
            }
            catch (Exception ex)
            {
                StatusText.Text = "ФНС: " + ex.Message;
            }
            // Keeps the first entry for each INN|KPP|Address key, then puts entries with an
            // address first and, among those, entries with a KPP. LINQ ordering is stable, so ties
            // keep their source order. For example, two entries with the same INN and address and
            // no KPP become one.
            local = local.GroupBy(p => $"{p.Inn}|{p.Kpp}|{p.Address}", StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderByDescending(c => !string.IsNullOrWhiteSpace(c.Address))
                .ThenByDescending(c => !string.IsNullOrWhiteSpace(c.Kpp)).ToList();
            // Every candidate gets the subscriber's EDO id, and a missing name is filled from the
            // subscriber. An empty list falls back to a single candidate without an address.
            var candidates = local.Count > 0
                ? local.Select(p => new EdoPartyCandidate(p.Inn, p.Kpp, p.Name ?? subscriber.Name, subscriber.Id, p.Address)).ToList()
                : [new EdoPartyCandidate(inn, null, subscriber.Name, subscriber.Id, null)];
            if (BuyerInnTextBox.Text.Trim() != inn) return;
            BuyerCandidateCombo.ItemsSource = candidates;
            // Setting the index raises SelectionChanged, which copies the first candidate into the
            // buyer fields. The dropdown opens only when there is a real choice.
            if (candidates.Count > 0) BuyerCandidateCombo.SelectedIndex = 0;
            if (candidates.Count > 1) BuyerCandidateCombo.IsDropDownOpen = true;
            var hasAddr = candidates.Any(c => !string.IsNullOrWhiteSpace(c.Address));
            // Only 12-digit INNs get an address estimate, and only when no candidate has an
            // address.
            if (!hasAddr && inn.Length == 12)
            {
                StatusText.Text = "Оцениваю адрес: ЕГРЮЛ не вернул адрес, смотрю похожие компании...";
                string? guessed = null;
                try { guessed = await _fns.GuessEntrepreneurAddressAsync(inn); } catch { }
                if (BuyerInnTextBox.Text.Trim() != inn) return;
                if (!string.IsNullOrWhiteSpace(guessed))
                {
                    // The with-expression builds copies that all carry the guessed address. The
                    // return skips the generic status and the missing-address message.
                    candidates = candidates.Select(c => c with { Address = guessed }).ToList();
                    BuyerCandidateCombo.ItemsSource = candidates;
                    BuyerCandidateCombo.SelectedIndex = 0;
                    StatusText.Text = $"Адрес ЕГРИП не был виден, оцениваю по похожим компаниям: {guessed} - ПРОВЕРЬТЕ!";
                    return;
                }
            }
            StatusText.Text = candidates.Count <= 1
                ? (hasAddr ? "Адрес найден." : "Юрлицо найдено без адреса.")
                : $"Источники заполнения: {candidates.Count}. Проверьте выбранную строку.";
            // The information box appears only for a 12-digit INN that still has no address, and
            // not in silent mode.
            if (!hasAddr && !silentInvalid && inn.Length == 12)
                MessageBox.Show(Window.GetWindow(this), WizardStrings.NoBuyerAddress,
                    WizardStrings.NoOrganization, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // An error that arrives after the INN was changed is ignored, so it cannot clear the
            // newer search's results.
            if (BuyerInnTextBox.Text.Trim() != inn) return;
            BuyerCandidateCombo.ItemsSource = null; BuyerEdoIdTextBox.Clear();
            MessageBox.Show(Window.GetWindow(this), ex.Message, WizardStrings.NoBuyer,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = WizardStrings.Error;
        }
    }
    private void BuyerCandidateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag prevents re-entry. Writing BuyerInnTextBox raises TextChanged, which sees the
        // flag and does not restart the search timer.
        if (_applyingBuyer || BuyerCandidateCombo.SelectedItem is not EdoPartyCandidate candidate) return;
        _applyingBuyer = true;
        try
        {
            BuyerInnTextBox.Text = candidate.Inn ?? BuyerInnTextBox.Text;
            BuyerNameTextBox.Text = candidate.Name ?? "";
            BuyerKppTextBox.Text = candidate.Kpp ?? "";
            BuyerEdoIdTextBox.Text = candidate.EdoId ?? "";
            BuyerAddressTextBox.Text = candidate.Address ?? "";
            // The buyer is remembered only when it has an address, so entries without an address
            // are not stored.
            if (!string.IsNullOrWhiteSpace(BuyerAddressTextBox.Text)) _rememberBuyer(new EdoPartyCandidate(BuyerInnTextBox.Text, BuyerKppTextBox.Text,
                BuyerNameTextBox.Text, BuyerEdoIdTextBox.Text, BuyerAddressTextBox.Text));
        }
        finally { _applyingBuyer = false; }
    }
    private async void LoadProductsButton_Click(object sender, RoutedEventArgs e)
    {
        // Several files may be chosen, and their codes are joined into one list.
        var dialog = new OpenFileDialog { Filter = WizardStrings.ExcelCodesFilter, Multiselect = true, Title = WizardStrings.ChooseCodesFile };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var codes = dialog.FileNames
                .SelectMany(path => ExcelHelper.ReadMarkingCodesPreservingContent(path)).ToList();
            // Runs only after every file has been read, so a read error leaves the existing rows
            // untouched.
            PrepareRowsForCodeReload(_products);
            await VerifyAndAddCodesAsync(codes);
        }
        catch (Exception ex)
        {
            StatusText.Text = WizardStrings.CodesError; MessageBox.Show(Window.GetWindow(this), FormatCodeCheckError(ex), WizardStrings.ReadError, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private async void PoolProductsButton_Click(object sender, RoutedEventArgs e)
    {
        var codes = PoolCodePicker.Pick(Window.GetWindow(this), _productGroup);
        // Null means the picker was closed without choosing codes.
        if (codes is null) return;
        try
        {
            await VerifyAndAddCodesAsync(codes);
        }
        catch (Exception ex)
        {
            StatusText.Text = WizardStrings.CodesError;
            MessageBox.Show(Window.GetWindow(this), FormatCodeCheckError(ex), WizardStrings.PoolTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private async void AddProductsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Trimming '\r' lets Windows line endings work, and blank lines are dropped.
            var codes = ProductsInputTextBox.Text.Split('\n')
                .Select(line => line.Trim([' ', '\t', '\r', '\n']))
                .Where(line => line.Length > 0).ToList();
            // The input is cleared only when verification reports success; on false or an
            // exception the text stays for correction.
            if (await VerifyAndAddCodesAsync(codes))
                ProductsInputTextBox.Clear();
        }
        catch (Exception ex)
        {
            StatusText.Text = WizardStrings.CodesError; MessageBox.Show(Window.GetWindow(this), FormatCodeCheckError(ex), WizardStrings.PasteError, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private string FormatCodeCheckError(Exception exception)
    {
        // A 403 answer is reported as the seller INN not being authorized for the product group;
        // any other error shows its own message.
        if (exception is ApiException { StatusCode: HttpStatusCode.Forbidden })
        {
            var group = ProductGroups.ToRu(_productGroup);
            return $"{WizardStrings.CodesForbiddenPrefix}ИНН «{SellerInnTextBox.Text.Trim()}» не авторизован на выпуск выбранной группы «{group}». " + WizardStrings.CodesForbiddenSuffix;
        }
        return exception.Message;
    }
}
