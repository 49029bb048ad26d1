/*
 * Shows one table row per marking code with the status the API reports for it. The constructor
 * normalizes and de-duplicates the codes with CodeKey. The Loaded event starts a single batched
 * request. Closing the window cancels that request through the shared token. Each reply is keyed
 * back with the same CodeKey, so every requested code keeps exactly one row, in input order, and
 * codes without data get a placeholder row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace ChestnyZnakCli;

public partial class CodeStatusWindow : Window
{
    private readonly TrueApiClient _client; private readonly ObservableCollection<CodeStatusRow> _rows = new(); private readonly CancellationTokenSource _cancellation = new(); private readonly System.Collections.Generic.List<string> _codes; private readonly string _productGroup;
    /// <summary>
    /// Codes are reduced to their CodeKey and de-duplicated ordinally, so two inputs that differ
    /// only by surrounding whitespace or a trailing group separator become one entry; codes that
    /// are blank before or after this are dropped.
    /// </summary>
    public CodeStatusWindow(TrueApiClient client, string productGroup, System.Collections.Generic.IEnumerable<string> codes) { InitializeComponent(); _client = client; _productGroup = productGroup; _codes = codes.Where(code => !string.IsNullOrWhiteSpace(code)).Select(CodeKey).Where(code => code.Length > 0).Distinct(System.StringComparer.Ordinal).ToList(); RowsGrid.ItemsSource = _rows; CodeRowColors.Attach(RowsGrid, CodeRowColors.CisCode); HeaderText.Text = "Группа: " + ProductGroups.ToRu(productGroup) + ". Коды запрашиваются пакетами по 500; все проверенные коды остаются в таблице."; Loaded += async (_, _) => await LoadStatusesAsync(); Closed += (_, _) => _cancellation.Cancel(); }
    private async Task LoadStatusesAsync()
    {
        // With no codes, no API call is made and the grid stays empty.
        if (_codes.Count == 0) { StatusText.Text = "В комплектации не найдено ни одного кода для проверки статусов."; return; }
        try
        {
            StatusText.Text = "Статусы запрашиваются от API. Всего кодов: " + _codes.Count + ".";
            // Progress<int> is built on the UI thread, so its callback runs there and may set
            // StatusText directly.
            var progress = new Progress<int>(done => StatusText.Text = "Статусы запрашиваются от API. Проверено: " + done + " из " + _codes.Count + ".");
            // Replies are keyed by RequestedCis, falling back to Cis, and run through CodeKey so
            // they match _codes. The first reply per key wins. Replies without CisInfo are
            // discarded, so their codes take the generic missing-row path below.
            var entries = (await _client.GetCisInfoBatchAsync(_codes, _productGroup, progress, _cancellation.Token)).Where(entry => entry.CisInfo != null).GroupBy(entry => CodeKey(entry.CisInfo!.RequestedCis ?? entry.CisInfo.Cis ?? "")).ToDictionary(group => group.Key, group => group.First(), System.StringComparer.Ordinal);
            // The grid is cleared before filling, so rows are never duplicated.
            _rows.Clear(); int received = 0;
            foreach (var code in _codes)
            {
                entries.TryGetValue(code, out var entry); var info = entry?.CisInfo;
                if (info == null) { _rows.Add(new(code, "Статус не получен", CodeSystemTranslations.MISSING_VALUE, "", "", "", entry?.ErrorMessage ?? "API не вернул статус для этого кода.")); continue; }
                // "UNDEFINED", "-1" or an empty extra status all show as not specified.
                received++; var status = string.IsNullOrWhiteSpace(info.Status) ? "Не указан" : CisStatuses.ToRu(info.Status); var extra = string.IsNullOrWhiteSpace(info.StatusEx) || info.StatusEx == "UNDEFINED" || info.StatusEx == "-1" ? "Не указаны" : ApiDictionaries.Format(ApiDictionaries.StatusExtensions, info.StatusEx);
                // The owner name falls back to the INN. The INN is appended only when the text
                // does not already contain it, so owner "A" with INN "123" gives "A, ИНН: 123",
                // while an INN-only owner stays "123".
                var owner = string.IsNullOrWhiteSpace(info.OwnerName) ? info.OwnerInn ?? "" : info.OwnerName!; if (!string.IsNullOrWhiteSpace(info.OwnerInn) && !owner.Contains(info.OwnerInn, System.StringComparison.Ordinal)) owner += ", ИНН: " + info.OwnerInn;
                _rows.Add(new(code, status, extra, info.Gtin ?? "", info.ProductName ?? "", owner, string.IsNullOrWhiteSpace(entry?.ErrorMessage) ? "Статус получен через cises/info." : entry!.ErrorMessage!));
            }
            // Failures are counted as all codes minus the received ones; for example, 500 codes
            // with 480 statuses report 20.
            StatusText.Text = "Проверено: " + _codes.Count + ". Получено статусов: " + received + ". Ошибок/пустых ответов: " + (_codes.Count - received) + ".";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { StatusText.Text = "Не удалось получить статусы."; MessageBox.Show(this, AppErrorLog.ForUser(error), "МаркАссист", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// This key is used both for the input codes and for the API replies; any change must stay
    /// identical on both sides.
    /// </summary>
    private static string CodeKey(string value) => MarkingCodeStructure.Split(value.Trim()).Item1.TrimEnd('\u001D');
    private sealed record CodeStatusRow(string Code, string Status, string ExtraStatus, string Gtin, string ProductName, string Owner, string Result);
}

/// <summary>Texts of the code status table.</summary>
internal static class CodeSystemTranslations
{
    // The extra status of a code the service gave no status for.
    public const string MISSING_VALUE = "Нет данных";
}
