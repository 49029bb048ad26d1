/*
 * Shows one marking code's current status, its movement history with linked documents, and
 * matching order numbers from the local pool store. When the window loads, the status lookup
 * starts once and its task is shared by the history loader and the order resolver, which both
 * await it for the product group. History rows are added first with dash placeholders and then
 * replaced in place as each grouped document is fetched. Closing cancels a shared token, waits for
 * the pending work and only then disposes the token source. A status-name lookup and two small
 * display records follow.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace ChestnyZnakCli;

internal sealed partial class CisHistoryWindow : Window
{
    /// <summary>
    /// Every network call and the per-document loop read this token, so closing the window stops
    /// outstanding work.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly ObservableCollection<MovementRow> _rows = [];

    /// <summary>
    /// Rows are immutable, so an update replaces the element at its index with a copy.
    /// </summary>
    private sealed record MovementRow(string Date, string Status, string Turnover, string Name, string Number, string Id);

    internal CisHistoryWindow(TrueApiClient client, string code, string? knownGroup, string? inn)
    {
        InitializeComponent();
        CodeText.Text = code;
        HistoryGrid.ItemsSource = _rows;
        // Starts completed so that closing before Loaded fires has nothing to wait for; the Closed
        // handler captures the variable and sees the task assigned in Loaded.
        Task pending = Task.CompletedTask;
        Loaded += (_, _) =>
        {
            Task<string?> currentGroup = LoadCurrentAsync();
            pending = Task.WhenAll(LoadHistoryAsync(currentGroup), ResolveOrderAsync(currentGroup));
        };
        Closed += async (_, _) =>
        {
            // Cancel comes first so the loaders stop early, and disposal waits in finally until
            // the pending tasks finish so none reads a disposed token.
            _closing.Cancel();
            try { await pending; }
            finally { _closing.Dispose(); }
        };

        async Task<string?> LoadCurrentAsync()
        {
            try
            {
                var result = (await client.GetCisInfoBatchAsync([code], cancellationToken: _closing.Token, verifyCrpt: true)).FirstOrDefault();
                string? status = result?.CisInfo?.Status;
                CurrentText.Text = "Текущий статус: " + (string.IsNullOrWhiteSpace(status) ? result?.ErrorMessage ?? "неизвестен" : CisStatuses.ToRu(status));
                // Replaces the captured knownGroup with the trimmed lower-case group from the
                // response, for example " Milk " becomes "milk"; otherwise the caller's value
                // stays.
                if (!string.IsNullOrWhiteSpace(result?.CisInfo?.ProductGroup)) knownGroup = result.CisInfo.ProductGroup.Trim().ToLowerInvariant();
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
            catch (Exception e) { CurrentText.Text = "Текущий статус не проверен: " + AppErrorLog.ForUser(e); }
            // Both catches swallow their exceptions, so this line always runs and the shared task
            // never faults for the two methods that await it.
            GroupText.Text = "Категория: " + (knownGroup is null ? "неизвестна" : ProductGroups.ToRu(knownGroup));
            return knownGroup;
        }

        async Task LoadHistoryAsync(Task<string?> currentGroup)
        {
            try
            {
                var movement = await client.GetCisHistoryAsync(code, _closing.Token);
                // _rows is filled only here and starts empty, so a row's index equals its event's
                // index in movement, which the later updates rely on.
                foreach (var item in movement)
                    _rows.Add(new(item.EventTime?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—",
                        string.IsNullOrWhiteSpace(item.Status) ? "—" : CisStatuses.ToRu(item.Status),
                        item.TurnoverType == "INCOME" ? "приход" : item.TurnoverType == "OUTCOME" ? "расход" : string.IsNullOrEmpty(item.TurnoverType) ? "—" : item.TurnoverType,
                        item.OperationName, "—", item.DocumentId ?? ""));
                var linked = movement.Select((item, index) => (item, index)).Where(x => !string.IsNullOrWhiteSpace(x.item.DocumentId)).ToList();
                // The first linked event is the candidate; with no linked events this is the
                // default tuple and item is null.
                var latest = linked.FirstOrDefault();
                // True only when the candidate has a time and every other linked event shares its
                // document id or is strictly earlier; for example, A at 10:00 and B at 09:00 gives
                // true, but C also at 10:00 gives false.
                bool uniqueLatest = latest.item?.EventTime is { } time && linked.All(x => x.item.DocumentId == latest.item!.DocumentId ||
                    x.item.EventTime is { } other && other < time);
                ShowLatest();
                Notice.Text = movement.Count == 0 ? "История движения пуста." : $"Событий движения: {movement.Count}.";
                // Waits for the current group only when some linked event has no group of its own.
                string? fallback = linked.Any(x => string.IsNullOrWhiteSpace(x.item.Group)) ? await currentGroup : null;
                // Grouping by normalised group and document id fetches each document once and
                // applies the result to all events that share it.
                foreach (var document in linked.GroupBy(x => (Group: string.IsNullOrWhiteSpace(x.item.Group) ? fallback : x.item.Group.Trim().ToLowerInvariant(), x.item.DocumentId)))
                {
                    _closing.Token.ThrowIfCancellationRequested();
                    CisHistoryDocument? movementDocument;
                    // A row-level failure leaves that group's rows with the dash and moves on to
                    // the next document.
                    try { movementDocument = await client.GetCisHistoryDocumentAsync(document.Key.DocumentId, document.Key.Group, _closing.Token); }
                    catch (Exception innerError) when (CisHistoryDocument.IsRowError(innerError))
                    {
                        Notice.Text = "Не удалось определить документ выбытия для части истории: " + CisHistoryDocument.ErrorReason(innerError) + ". Остальные строки показаны.";
                        continue;
                    }
                    foreach (var (item, index) in document)
                    {
                        item.Document = movementDocument;
                        // Name is re-read from the item after its Document is set; Number falls
                        // back to the dash when the fetch returned null.
                        _rows[index] = _rows[index] with { Name = item.OperationName, Number = movementDocument?.InvoiceNumber ?? "—" };
                    }
                    ShowLatest();
                }
                void ShowLatest()
                {
                    if (linked.Count == 0) { LatestText.Text = "Документ выбытия не подтверждён историей."; return; }
                    if (!uniqueLatest) { LatestText.Text = "Информация о выбытии не определена: в единицах разных типов документы."; return; }
                    var row = _rows[latest.index];
                    // A dash means the number is not resolved yet, so it is left out of the text.
                    string number = row.Number == "—" ? "" : ", № " + row.Number;
                    LatestText.Text = $"Последний документ: {row.Name}{number}, идентификатор {row.Id}";
                }
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
            catch (Exception e) { if (_rows.Count == 0) LatestText.Text = "Последний документ недоступен."; Notice.Text = AppErrorLog.ForUser(e); }
        }

        async Task ResolveOrderAsync(Task<string?> currentGroup)
        {
            try
            {
                string? group = await currentGroup;
                // After the group arrives, the local lookup is skipped if the window is already
                // closing.
                if (_closing.IsCancellationRequested) return;
                // The store lookup runs on a pool thread, and the continuation resumes on the UI
                // context to set the text.
                var orders = await Task.Run(() => CodePoolStore.FindOrderIdsForCode(inn, group, code));
                OrderText.Text = orders.Length == 0 ? "Номер заказа в локальном складе пула не найден." : "Номер заказа из локального склада пула: " + string.Join(", ", orders);
            }
            catch (Exception e) { OrderText.Text = "Номер заказа не определён: " + AppErrorLog.ForUser(e); }
        }
    }
}

public static class CisStatuses
{
    public const string Emitted = "EMITTED";
    /// <summary>Applied: the utilisation report is done and the code can be introduced.</summary>
    public const string EmissionDone = "APPLIED";
    public static readonly Dictionary<string, string> NamesRu = new()
    {
        ["APPLIED"] = "нанесён",
        ["APPLIED_NOT_PAID"] = "нанесён, не оплачен",
        ["APPLIED_EXPERIMENTAL"] = "нанесён в эксперименте",
        ["INTRODUCED"] = "введён в оборот",
        ["EMITTED"] = "эмитирован",
        ["RETIRED"] = "выведен из оборота",
        ["ARCHIVED"] = "архив",
        ["ARG"] = "приходование",
        ["PACKED"] = "упакован",
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive; unknown codes are returned unchanged.
    /// </summary>
    public static string ToRu(string code) => NamesRu.TryGetValue(code, out string? name) ? name : code;
}

public record StatusItem(string Code, string DisplayName);
public record DateFieldItem(string Code, string DisplayName);
