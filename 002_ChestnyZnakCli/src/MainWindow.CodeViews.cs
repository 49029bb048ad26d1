/*
 * Manages the codes table and two side panels of the main window. Pasted CIS codes are merged into
 * the shared `_results` list without duplicates, and the status chips, the per-GTIN product
 * summary and the print and copy actions all work from that list or its visible rows. Printing a
 * subset temporarily narrows the results view through `_onlyRows`. The invoice email check runs as
 * send-code then verify-code, and `_invoiceRevision`, `_invoiceBusy` and `_invoiceChallenge` are
 * shared so that late replies are dropped once the form is reset. The labels tab is rebuilt from
 * the stored template library and the active layout.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds each new code and returns how many were added. For example, with "A" already in the
    /// table, pasting "A\tx\nA\nB" adds only "B" and returns 1.
    /// </summary>
    int AddPastedCisCodes(string text)
    {
        // The set also receives each pasted code as it is accepted, so a code repeated within the
        // same paste is added only once; comparison is ordinal, so case matters.
        var existingCodes = _results.Where(row => !string.IsNullOrWhiteSpace(row.Cis)).Select(row => row.Cis)
            .ToHashSet(StringComparer.Ordinal);
        var pastedRows = new List<CisResult>();
        foreach (var line in text.Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Split always yields at least one element, so index 0 is safe. Only spaces and a
            // byte-order mark are trimmed from the first tab-separated column.
            var cis = line.Split('\t')[0].Trim(' ', '\uFEFF');
            if (cis.Length != 0 && existingCodes.Add(cis)) pastedRows.Add(new() { Cis = cis, Gtin = LabelPrintWindow.ExtractGtin(cis) });
        }
        // The filter, the notice and the button states below are refreshed even when nothing new
        // was added.
        if (pastedRows.Count > 0) _results.AddRange(pastedRows);
        RefreshCodesTableFilter();
        UpdateCisInfoNotice();
        var available = _results.Count > 0;
        // Enabling needs both rows and the matching connection object; a null `_orgClient` or
        // `_orgAuth` keeps these buttons disabled.
        CisInfoButton.IsEnabled = _orgClient != null && available;
        CatalogInfoButton.IsEnabled = _orgAuth != null && available;
        ExportExcelButton.IsEnabled = available;
        FindTransferDocumentsButton.IsEnabled = _orgClient != null && available;
        CodesFileNameText.Text = "кодывставлены";
        CodesFileNameText.ToolTip = "кодывставленывбуфер";
        SearchStatusText.Text = $"загружено: {pastedRows.Count}, строк в таблице {_results.Count}";
        StatusBarText.Text = SearchStatusText.Text;
        return pastedRows.Count;
    }

    private void CodeImportMode_Checked(object sender, RoutedEventArgs e)
    {
        // The null checks let this handler run while some of the panels are not yet assigned.
        // Exactly one panel becomes visible for a known mode, and all four collapse for any other
        // tag.
        if (sender is not RadioButton { Tag: string mode }) return;
        if (CodeFileImportPanel != null) CodeFileImportPanel.Visibility = mode == "файл" ? Visibility.Visible : Visibility.Collapsed;
        if (GtinRequestExpander != null) GtinRequestExpander.Visibility = mode == "запрос" ? Visibility.Visible : Visibility.Collapsed;
        if (CodePoolImportPanel != null) CodePoolImportPanel.Visibility = mode == "пул" ? Visibility.Visible : Visibility.Collapsed;
        if (CodeScanImportPanel != null) CodeScanImportPanel.Visibility = mode == "скан" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ConfirmClearCodesTableButton_Click(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0) return;
        // The question defaults to No, so pressing Enter does not clear the table.
        if (MessageBox.Show(this,
            $"Удалить из кодов все кодовые следы\n({_results.Count} шт.)?",
            "Подтвердите удаление кодов", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            ClearCodesTableButton_Click(sender, e);
        }
    }

    void RebuildStatusChips(int visible)
    {
        // `_buildingChips` stops a nested call from rebuilding the chips while a rebuild is in
        // progress, and the finally block releases it even on an early return.
        if (CodeStatusChips == null || _buildingChips) return;
        _buildingChips = true;
        try
        {
            CodeStatusChips.Children.Clear();
            if (_results.Count == 0) return;
            // Rows with a blank status are grouped as unchecked, and groups are ordered by size,
            // largest first.
            var groups = _results.GroupBy(r => string.IsNullOrWhiteSpace(r.StatusDisplay) ? "не проверялся" : r.StatusDisplay)
                .OrderByDescending(g => g.Count()).ToList();
            AddStatusChip("", $"Все {_results.Count}");
            // While any row is still loading its info, only the "all" chip is shown, because the
            // per-status counts would not be final yet.
            if (_results.Any(r => r.InfoLoading)) return;
            foreach (var group in groups) AddStatusChip(group.Key, $"{group.Key}, {group.Count()}");
            // The "shown" note appears only when a filter hides some rows.
            if (visible != _results.Count) CodeStatusChips.Children.Add(new TextBlock
            {
                Text = $"показано {visible}", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold
            });
        }
        finally { _buildingChips = false; }
    }

    private void CodesView_Checked(object sender, RoutedEventArgs e)
    {
        if (ProductsSummaryGrid == null) return;
        var products = ProductsViewRadio.IsChecked == true;
        ProductsSummaryGrid.Visibility = products ? Visibility.Visible : Visibility.Collapsed;
        ResultsGrid.Visibility = products ? Visibility.Collapsed : Visibility.Visible;
        if (products) RefreshProductsSummary();
    }

    void RefreshProductsSummary()
    {
        // Groups the visible rows by GTIN, with blanks collected under one key. The name is the
        // first non-blank display name, or "-". Groups are sorted by name, ignoring case, and
        // numbered from 1 after sorting. The last column counts statuses, for example "unchecked
        // 2, introduced 3".
        var rows = GetVisibleCodeRows()
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Gtin) ? "без GTIN" : r.Gtin)
            .Select(g => (Gtin: g.Key, Name: g.Select(r => r.ProductNameDisplay).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "-", Codes: g.ToList()))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select((x, i) => new ProductSummaryRow(i + 1, x.Gtin, x.Name, x.Codes.Count, string.Join(", ",
                x.Codes.GroupBy(r => string.IsNullOrWhiteSpace(r.StatusDisplay) ? "не проверялся" : r.StatusDisplay)
                    .Select(s => $"{s.Key} {s.Count()}"))))
            .ToList();
        ProductsSummaryGrid.ItemsSource = rows;
    }

    void ShowProductCodes(string gtin)
    {
        // Putting the GTIN into the search box filters the table, and switching the radio button
        // brings the codes grid back into view through `CodesView_Checked`.
        CodesTableSearchTextBox.Text = gtin;
        CodesViewRadio.IsChecked = true;
    }

    private void ShowProductCodes_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string gtin }) ShowProductCodes(gtin);
    }

    private void ProductsSummaryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProductsSummaryGrid.SelectedItem is ProductSummaryRow row) ShowProductCodes(row.Gtin);
    }

    private void PrintProductCodes_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string gtin }) return;
        // Only rows currently visible are considered, so codes with this GTIN that the filter
        // hides are not printed.
        PrintOnly(GetVisibleCodeRows().Where(r => r.Gtin == gtin).ToHashSet());
    }

    private void PrintSelectedCodesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var codes = ResultsGrid.SelectedItems.OfType<CisResult>().ToHashSet();
        if (codes.Count == 0) return;
        PrintOnly(codes);
    }

    void PrintOnly(HashSet<CisResult> rows)
    {
        // The view is refreshed while `_onlyRows` holds the set, and the print handler runs in
        // between. The finally block clears it and refreshes again, so the table returns to normal
        // even if printing throws.
        _onlyRows = rows;
        try { _resultsView.Refresh(); PrintLoadedCodesButton_Click(this, new RoutedEventArgs()); }
        finally
        {
            _onlyRows = null;
            _resultsView.Refresh();
            ScheduleRenumber();
        }
    }

    private void CopySelectedCodesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Selected rows with a blank code are skipped, so the status count reflects only the codes
        // that are copied.
        var codes = ResultsGrid.SelectedItems.OfType<CisResult>().Select(r => r.Cis)
            .Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        if (codes.Count == 0) return;
        try
        {
            // Clipboard access can fail, for example when another process holds the clipboard, and
            // the error is shown to the user instead of being thrown.
            Clipboard.SetText(string.Join(Environment.NewLine, codes));
            StatusBarText.Text = $"Скопировано кодов: {codes.Count}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Копирование");
        }
    }

    private void CopyCodesTableButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes all rows, the visible rows, the selected rows and the column headers in display
        // order, with a null header passed as an empty string.
        var window = new CopyCodesTableWindow(_results.ToList(), GetVisibleCodeRows().ToList(),
            ResultsGrid.SelectedItems.OfType<CisResult>().ToList(),
            ResultsGrid.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.Header?.ToString() ?? "").ToList())
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            StatusBarText.Text = $"Скопировано: {window.CopiedRows} строк, {window.CopiedColumns} колонок.";
        }
    }

    void ShowPayerForm(bool business)
    {
        PersonalPaymentActions.Visibility = business ? Visibility.Collapsed : Visibility.Visible;
        InvoiceTestPanel.Visibility = business ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Incrementing the revision makes any pending send or verify reply stale. The challenge,
    /// verified flag, code field and download button are all reset together.
    /// </summary>
    void ResetInvoiceProof()
    {
        _invoiceRevision++;
        _invoiceChallenge = null;
        _invoiceVerified = false;
        InvoiceCode.Clear();
        InvoiceVerifyPanel.Visibility = Visibility.Collapsed;
        InvoiceNotice.Text = "";
        DownloadInvoiceButton.IsEnabled = false;
        UpdateInvoiceSend();
    }
    void UpdateInvoiceSend()
    {
        var email = InvoiceEmail.Text.Trim();
        InvoiceSend.IsEnabled = !_invoiceBusy && _invoiceInn != null && InvoiceTerm.SelectedItem != null &&
            MailAddress.TryCreate(email, out var address) && address.Address == email;
        InvoiceSend.Content = _invoiceChallenge == null ? "отправить код" : "отправить код заново";
    }
    async Task SendInvoiceCodeAsync()
    {
        if (_invoiceBusy || _invoiceInn is not { } inn ||
            InvoiceTerm.SelectedItem is not LicenseService.PurchaseTerm term) return;
        // The reset happens before the revision is captured, so this request owns the new
        // revision.
        ResetInvoiceProof();
        var revision = _invoiceRevision;
        _invoiceBusy = true;
        UpdateInvoiceSend();
        InvoiceNotice.Text = "Отправляем письмо...";
        try
        {
            var result = await _licenseService.RequestEmailVerificationAsync(
                "https://клиент.программа/проверка", _connectedOrganisationName, _connectedOrganisationName,
                inn, InvoiceEmail.Text.Trim(), term.Months);
            // If the form was reset while awaiting, the reply belongs to an older revision and is
            // discarded.
            if (revision != _invoiceRevision) return;
            InvoiceNotice.Text = result.Message;
            if (result.Success && result.ChallengeId != null)
            {
                _invoiceChallenge = result.ChallengeId;
                InvoiceVerifyPanel.Visibility = Visibility.Visible;
                InvoiceCode.Focus();
            }
        }
        catch (Exception)
        {
            // Failures are reported only for the current revision; stale failures stay silent.
            if (revision == _invoiceRevision) InvoiceNotice.Text = "Сервис подтверждений недоступен.";
        }
        finally
        {
            _invoiceBusy = false;
            UpdateInvoiceSend();
        }
    }
    async Task VerifyInvoiceEmailAsync()
    {
        if (_invoiceBusy || _invoiceChallenge == null) return;
        var code = InvoiceCode.Text.Trim();
        // Exactly six ASCII digits are required, so "12 345" and full-width digits are both
        // rejected.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            InvoiceNotice.Text = "Введите шестизначный проверочный код из письма.";
            return;
        }
        // Verification does not reset the form. It only captures the revision so that a reset
        // during the await discards the result.
        var revision = _invoiceRevision;
        _invoiceBusy = true;
        UpdateInvoiceSend();
        InvoiceVerify.IsEnabled = false;
        try
        {
            var result = await _licenseService.VerifyEmailAsync(_invoiceChallenge, code);
            if (revision != _invoiceRevision) return;
            InvoiceNotice.Text = result.Message;
            // Both a successful call and the state "verified" are needed; any other state leaves
            // download disabled.
            _invoiceVerified = result.Success && result.State == "verified";
            DownloadInvoiceButton.IsEnabled = _invoiceVerified;
            if (_invoiceVerified) InvoiceVerifyPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (revision == _invoiceRevision) InvoiceNotice.Text = "Сервис подтверждений недоступен.";
        }
        finally
        {
            _invoiceBusy = false;
            // The verify button is re-enabled and send availability recomputed whatever the
            // outcome.
            InvoiceVerify.IsEnabled = true;
            UpdateInvoiceSend();
        }
    }

    /// <summary>
    /// Заполняет вкладку «Ярлыки» списком сохраненных шаблонов и единой сводкой
    /// активной печати.
    /// </summary>
    void RefreshLabelTemplates(string? selectedName = null)
    {
        // Returns early while the tile panel is not yet assigned.
        if (LabelTemplatesTiles == null) return;
        try
        {
            var templates = LabelTemplateLibrary.Load();
            var active = LabelLayoutStore.Load();
            LabelTemplatesTiles.Children.Clear();
            // Tiles are sorted by name, ignoring case, and a template is marked active when its
            // key equals the active layout name exactly.
            foreach (var row in templates
                .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new LabelTemplateRow(x.Key, x.Value, x.Key == active.Name)))
            {
                LabelTemplatesTiles.Children.Add(BuildLabelTemplateTile(row));
            }
            LabelTemplatesEmptyText.Visibility = templates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ActiveLabelTemplateText.Text =
                $"Текущий ярлык: «{active.Name}», {active.WidthMm:0.#} × {active.HeightMm:0.#} мм.";
        }
        catch (Exception ex) { LabelTemplatesStatusText.Text = "Ошибка загрузки шаблонов: " + ex.Message; }
        // Runs after the try block, so the marketplace summary is updated even when loading the
        // templates failed.
        UpdateMarketplaceSummary();
    }
}
