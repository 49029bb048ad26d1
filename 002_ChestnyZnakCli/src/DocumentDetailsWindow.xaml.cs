/*
 * Shows one document in a window. On load it fetches the document's raw JSON and splits it into
 * metadata and an embedded document body for two text boxes. It then gathers the document's
 * marking codes into grid rows and fills each row with status data from a batch lookup. Most
 * document types get their codes from a dedicated codes request, while the types excluded by
 * SupportsDocumentCodesMethod have them mined from the raw response instead. A separate button
 * runs an authenticity check over all row codes and writes each verdict back into its row. Loading
 * and verification share one cancellation source, which each start cancels and replaces, and the
 * Cancel button or closing the window cancels whatever is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ChestnyZnakCli
{
    public partial class DocumentDetailsWindow : Window
    {
        /// <summary>
        /// Cap on the characters shown in each preview text box; LimitPreview cuts longer text to
        /// this length.
        /// </summary>
        private const int MaximumPreviewCharacters = 2_000_000;
        private readonly TrueApiClient _client;
        private readonly TrueApiDocument _document;
        private readonly string _productGroup;
        /// <summary>
        /// Bound to the grid in the constructor. Rows raise no change notifications, so edits to
        /// existing rows appear only after CodesGrid.Items.Refresh.
        /// </summary>
        private readonly ObservableCollection<DocumentCodeRow> _rows = [];
        /// <summary>
        /// Shared by loading and verification and replaced on every start, so only the latest
        /// operation can be cancelled.
        /// </summary>
        private CancellationTokenSource? _cts;

        public DocumentDetailsWindow(TrueApiClient client, TrueApiDocument document, string productGroup)
        {
            InitializeComponent();
            _client = client;
            _document = document;
            _productGroup = productGroup;
            CodesGrid.ItemsSource = _rows;
            ProcessingStatusText.Show(HeaderText, document.Status,
                $"{document.TypeDisplay} • {document.StatusDisplay} • {document.DocDateDisplay}\r\nНомер: {document.Number}");
            // Loading starts only once the window is loaded; closing it cancels any request still
            // running.
            Loaded += async (_, _) => await LoadDocumentAsync();
            Closed += (_, _) => { _cts?.Cancel(); };
        }

        private async Task LoadDocumentAsync()
        {
            // Without a document number there is nothing to request, so nothing is loaded.
            if (string.IsNullOrWhiteSpace(_document.Number)) return;
            // Cancels and disposes any earlier run before creating a fresh token for this one.
            _cts?.Cancel(); _cts?.Dispose(); _cts = new CancellationTokenSource();
            CancelButton.IsEnabled = true;
            // Verification stays off until the rows are loaded and filled in.
            VerifyButton.IsEnabled = false;
            StatusText.Text = "Загружаю документ...";
            try
            {
                var raw = await _client.GetDocumentInfoJsonAsync(_document.Number, _productGroup, _cts.Token);
                var view = FormatDocumentView(raw);
                DocumentMetadataTextBox.Text = view.Metadata;
                RawDocumentTextBox.Text = view.Document;

                var codeProducts = new List<DocumentCodeProduct>();
                // The codes request is used for every type except the aggregation ones; for those,
                // codes are mined from the raw response already fetched.
                if (SupportsDocumentCodesMethod(_document.Type))
                {
                    var codes = await _client.GetDocumentCodesAsync(_document.Number, _productGroup, _cts.Token);
                    if (codes.CisList != null)
                        codeProducts.AddRange(codes.CisList.Select(cis => new DocumentCodeProduct { Cis = cis }));
                    if (codes.Products != null) codeProducts.AddRange(codes.Products);
                }
                else
                {
                    foreach (var code in ExtractCodes(raw))
                        codeProducts.Add(new DocumentCodeProduct { Cis = code });
                }
                // Drops blank codes and keeps only the first entry per code by ordinal comparison.
                // For example, products A, A, B become rows A and B, and A keeps the first entry's
                // PreviousCis.
                var items = codeProducts
                    .Where(item => !string.IsNullOrWhiteSpace(item.Cis))
                    .GroupBy(item => item.Cis, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();
                _rows.Clear();
                foreach (var item in items)
                    _rows.Add(new DocumentCodeRow { Cis = item.Cis, PreviousCis = item.PreviousCis });
                if (_rows.Count == 0)
                {
                    StatusText.Text = "Коды маркировки в ответе не найдены. Проверьте сырой ответ.";
                    return;
                }
                StatusText.Text = $"Трактовка кодов маркировки: {_rows.Count}";
                var infos = await _client.GetCisInfoBatchAsync(
                    _rows.Select(row => row.Cis).ToList(), _productGroup,
                    new Progress<int>(count => StatusText.Text = $"Получено {count} из {_rows.Count}"),
                    _cts.Token, null, true);
                // Indexes batch results by the code that was asked for, falling back to the
                // returned code; TryAdd keeps the first entry when two results share a key.
                var byRequested = new Dictionary<string, CisInfoEntry>(StringComparer.Ordinal);
                foreach (var entry in infos)
                {
                    var cis = entry.CisInfo?.RequestedCis ?? entry.CisInfo?.Cis;
                    if (!string.IsNullOrWhiteSpace(cis)) byRequested.TryAdd(cis, entry);
                }
                foreach (var row in _rows)
                {
                    if (byRequested.TryGetValue(row.Cis, out var entry) && entry.CisInfo != null)
                    {
                        row.Found = true;
                        row.Status = entry.CisInfo.Status;
                        row.StatusEx = entry.CisInfo.StatusEx;
                        row.Gtin = entry.CisInfo.Gtin;
                        row.ProductName = entry.CisInfo.ProductName;
                    }
                    else
                    {
                        row.Found = false;
                        // For an unmatched row, takes the error message of a batch entry requested
                        // for the same code if there is one, else the default not-found text.
                        row.Error = infos.FirstOrDefault(item => string.Equals(item.CisInfo?.RequestedCis, row.Cis, StringComparison.Ordinal))?.ErrorMessage
                                    ?? "КМ не найден в партнёрском ответе";
                    }
                }
                // Rows changed in place, so the grid must be redrawn to show the new values.
                CodesGrid.Items.Refresh();
                StatusText.Text = $"Обработано кодов маркировки: {_rows.Count}. Доступна проверка подлинности всей строки.";
                VerifyButton.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Загрузка отменена.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Ошибка загрузки документа. Подробности в журнале.";
                MessageBox.Show(this, AppErrorLog.ForUser(ex), "Документ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The Cancel button is turned off however the load ends, but VerifyButton is
                // re-enabled only on the success path.
                CancelButton.IsEnabled = false;
            }
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to verify before codes are loaded.
            if (_rows.Count == 0) return;
            _cts?.Cancel(); _cts?.Dispose(); _cts = new CancellationTokenSource();
            VerifyButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            try
            {
                var result = await _client.VerifyCodesAsync(
                    _rows.Select(row => row.Cis).ToList(),
                    new Progress<int>(count => StatusText.Text = $"Проверено {count} из {_rows.Count}"),
                    _cts.Token);
                foreach (var row in _rows)
                    row.IsCryptographicallyValid = result.GetValueOrDefault(row.Cis);
                CodesGrid.Items.Refresh();
                // Every row not explicitly confirmed, including unverified ones, counts toward the
                // attention total.
                var invalid = _rows.Count(row => row.IsCryptographicallyValid != true);
                StatusText.Text = invalid == 0
                    ? $"Проверка завершена: подлинны все коды ({_rows.Count})"
                    : $"Проверка завершена: {invalid} строк требуют внимания из {_rows.Count}";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Проверка отменена.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, AppErrorLog.ForUser(ex), "Проверка подлинности", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Verification can be rerun after success, failure or cancellation as long as rows
                // exist.
                VerifyButton.IsEnabled = _rows.Count > 0;
                CancelButton.IsEnabled = false;
            }
        }

        private void CopySelectedButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = CodesGrid.SelectedItems.Cast<DocumentCodeRow>().Select(row => row.Cis).ToList();
            // With no selection, all rows are copied, one code per line.
            if (selected.Count == 0) selected = _rows.Select(row => row.Cis).ToList();
            if (selected.Count == 0) return;
            Clipboard.SetText(string.Join(Environment.NewLine, selected));
            StatusText.Text = $"Скопировано кодов маркировки: {selected.Count}";
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Returns false for the five disaggregation and reaggregation types, which makes
        /// LoadDocumentAsync extract codes from the raw document. Any other type, including unknown
        /// ones, uses the codes request.
        /// </summary>
        private static bool SupportsDocumentCodesMethod(string type)
            => type is not ("DISAGGREGATION" or "REAGGREGATION" or "REAGGREGATION_WITH_SNTIN" or "REAGGREGATION_ITEM" or "SUBLEVEL_REAGGREGATION");

        private static (string Metadata, string Document) FormatDocumentView(string raw)
        {
            try
            {
                var node = JsonNode.Parse(raw);
                // A non-empty array is read through its first element only. A non-object first
                // element, an empty array or a scalar leaves obj null.
                JsonObject? obj = node switch
                {
                    JsonArray { Count: > 0 } array => array[0] as JsonObject,
                    JsonObject { } single => single,
                    _ => null
                };
                // The embedded body is taken out and removed from the object, so the metadata box
                // shows every other property without repeating it.
                var doc = obj?["document"]?.GetValue<string>() ?? "";
                obj?.Remove("document");
                var options = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                // When no object was found, the whole parsed node is shown as metadata instead.
                var metadata = (obj ?? node)?.ToJsonString(options) ?? "";
                // A body that looks like XML is reparsed only to reformat it; a parse failure
                // leaves the text as received.
                if (doc.TrimStart().StartsWith('<'))
                {
                    try { doc = System.Xml.Linq.XDocument.Parse(doc, System.Xml.Linq.LoadOptions.PreserveWhitespace).ToString(); } catch { }
                }
                return (LimitPreview(metadata), LimitPreview(doc));
            }
            catch (JsonException)
            {
                // Text that isn't JSON goes to the document box unchanged apart from the length
                // cap.
                return ("", LimitPreview(raw));
            }
        }

        private static string LimitPreview(string value)
            => value.Length <= MaximumPreviewCharacters ? value : value[..MaximumPreviewCharacters] + "\r\n... сокращено для интерфейса";

        private static List<string> ExtractCodes(string raw)
        {
            // A set, so a code found in several places of the document is returned once.
            var result = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                using var doc = JsonDocument.Parse(raw);
                ExtractCodes(doc.RootElement, null, result, 0);
            }
            catch (JsonException)
            {
                // When the response isn't JSON, falls back to a pattern: a token of 31 or 32
                // printable ASCII characters starting with a digit, with no adjacent letter, digit
                // or listed punctuation on either side, so longer runs are not cut into pieces.
                foreach (Match match in Regex.Matches(raw, @"(?<![A-Za-z0-9!""%&'()*+,\-./_:;<=>?@\[\]^`{}~])([0-9][!-~]{30,31})(?![A-Za-z0-9!""%&'()*+,\-./_:;<=>?@\[\]^`{}~])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    result.Add(match.Groups[1].Value);
            }
            return result.ToList();
        }

        private static void ExtractCodes(JsonElement element, string? propertyName, HashSet<string> result, int depth)
        {
            // The depth limit bounds recursion on deeply nested content, and embedded JSON strings
            // count one level deeper too.
            if (depth > 30) return;
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                        ExtractCodes(property.Value, property.Name, result, depth + 1);
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                        ExtractCodes(item, propertyName, result, depth + 1);
                    break;
                case JsonValueKind.String:
                    var value = element.GetString() ?? "";
                    // Only strings of 16 to 250 characters under a code-named property are taken
                    // as codes.
                    if (IsCodeProperty(propertyName) && value.Length is >= 16 and <= 250)
                    {
                        result.Add(value);
                    }
                    else if (value.StartsWith('{') || value.StartsWith('['))
                    {
                        if (value.Length >= 20_000_000) break;
                        try
                        {
                            using var doc = JsonDocument.Parse(value);
                            ExtractCodes(doc.RootElement, null, result, depth + 1);
                        }
                        catch (JsonException) { }
                    }
                    break;
            }
        }

        /// <summary>
        /// Compares the property name case-insensitively against a fixed list of code field names;
        /// null never matches.
        /// </summary>
        private static bool IsCodeProperty(string? name)
            => name != null && (name.Equals("cis", StringComparison.OrdinalIgnoreCase)
                                || name.Equals("сis", StringComparison.OrdinalIgnoreCase)
                                || name.Equals("oldcis", StringComparison.OrdinalIgnoreCase)
                                || name.Equals("prevcis", StringComparison.OrdinalIgnoreCase)
                                || name.Equals("decomissioncis", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One grid row per marking code. The loader fills it and the grid reads its display
    /// properties, so changes need a grid refresh because the class raises no notifications.
    /// </summary>
    public class DocumentCodeRow
    {
        public string Cis { get; set; } = "";
        public string? PreviousCis { get; set; }
        /// <summary>
        /// Null until the batch lookup runs, then true or false for each row.
        /// </summary>
        public bool? Found { get; set; }
        public string? Status { get; set; }
        public string? StatusEx { get; set; }
        public string? Gtin { get; set; }
        public string? ProductName { get; set; }
        public string? Error { get; set; }
        // null — не проверен, false — признан подделкой/неверной подписью.
        public bool? IsCryptographicallyValid { get; set; }

        /// <summary>
        /// Three states: found, not found or failed, and not looked up yet.
        /// </summary>
        public string FoundDisplay => Found == true ? "найден" : Found == false ? "не найден / ошибка" : "не проверялся";
        /// <summary>
        /// Turns the raw status codes into display text through the shared dictionaries.
        /// </summary>
        public string StatusDisplay => ApiDictionaries.Format(CisStatuses.NamesRu, Status);
        public string StatusExDisplay => ApiDictionaries.Format(ApiDictionaries.StatusExtensions, StatusEx);
        public string VerificationDisplay => IsCryptographicallyValid == true ? "подлинен"
            : IsCryptographicallyValid == false ? "подделка / подпись не принята"
            : "не проверялся";
    }
}
