/*
 * Sorts the items of a WB acceptance report into ready, excluded and retry rows by matching each
 * code against code lookup entries, then builds a draft report from the result. Evaluate indexes
 * the entries by normalized code and walks the items in order. Each item gets the decision of the
 * first check that fails, in this order: missing code, unmatched or ambiguous entry, lookup error,
 * status, withdrawal flag, extended status, owner INN. CreateDraft is allowed only with no retry
 * rows and at least one ready row. It keeps every item and marks each non-ready one with its
 * reason.
 */
namespace ChestnyZnakCli;

using System.IO;
using System.Text.Json;

public sealed record WbCodeReview(MarketplaceItem Item, WbCodeDecision Decision, string Reason)
{
    public int SourceRow => Item.SourceRow;
    public string Name => WbAcceptanceReport.ProductName(Item);
    public string Code => Item.Code;
    public decimal Quantity => Item.Quantity;
}

public sealed class WbAcceptanceCheck
{
    public WbAcceptanceReport Source { get; }
    public IReadOnlyList<WbCodeReview> Rows { get; }
    public int ReadyCount => Rows.Count(x => x.Decision == WbCodeDecision.Ready);
    /// <summary>
    /// ExcludedQuantity sums item quantities, while ReadyCount and RetryCount count rows.
    /// </summary>
    public decimal ExcludedQuantity => Rows.Where(x => x.Decision == WbCodeDecision.Exclude).Sum(x => x.Quantity);
    public int RetryCount => Rows.Count(x => x.Decision == WbCodeDecision.Retry);
    public bool CanCreateDraft => RetryCount == 0 && ReadyCount > 0;
    public string Summary => $"Во вложении указано {Source.Total:#,0.###} шт.; к поступлению допускаются {ReadyCount:#,0.###} шт. Не будет поступлено {ExcludedQuantity:#,0.###} шт. Требуют повторной проверки строк: {RetryCount:#,0.###}.";

    private WbAcceptanceCheck(WbAcceptanceReport source, IReadOnlyList<WbCodeReview> rows) { Source = source; Rows = rows; }

    public static WbAcceptanceCheck Evaluate(WbAcceptanceReport source, IEnumerable<CisInfoEntry> entries)
    {
        var byCode = new Dictionary<string, List<CisInfoEntry>>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            // Each entry is indexed under both its requested and returned normalized code, once if
            // they are equal, so an item matches whichever side echoes it.
            var requested = Key(e.CisInfo?.RequestedCis); var returned = Key(e.CisInfo?.Cis);
            foreach (var k in new[] { requested, returned }.OfType<string>().Distinct(StringComparer.Ordinal))
            {
                if (!byCode.TryGetValue(k, out var list)) byCode[k] = list = [];
                list.Add(e);
            }
        }
        var rows = new List<WbCodeReview>(source.Items.Count);

        foreach (var item in source.Items)
        {
            void add(WbCodeDecision decision, string reason) => rows.Add(new(item, decision, reason));
            if (item.Problem.Length > 0 || string.IsNullOrWhiteSpace(item.Code))
            {
                add(WbCodeDecision.Exclude, item.Problem.Length > 0 ? item.Problem : "код отсутствует"); continue;
            }
            var key = Key(item.Code);
            // A code with no entry, or with two or more entries (for example two entries echoing
            // the same code give r.Count 2), goes to retry rather than being guessed.
            if (key is null || !byCode.TryGetValue(key, out var r) || r.Count != 1) { add(WbCodeDecision.Retry, "код не найден в ответе Честного знака"); continue; }
            var entry = r[0]; var info = entry.CisInfo;
            // Every code the entry carries must normalize to the item's key; otherwise the
            // response may belong to another row.
            if (info is null || new[] { info.RequestedCis, info.Cis }.Any(x => !string.IsNullOrWhiteSpace(x) && Key(x) != key)) { add(WbCodeDecision.Retry, "часть ответа отсутствует или строки перепутаны"); continue; }
            if (!string.IsNullOrWhiteSpace(entry.ErrorMessage) || HasError(entry.ErrorCode))
            {
                // Only this not-found message, compared ignoring case, surrounding spaces and a
                // trailing dot, excludes the code; any other lookup error is retried.
                if (string.Equals(entry.ErrorMessage?.Trim().TrimEnd('.'), "Код идентификации не найден Системе", StringComparison.OrdinalIgnoreCase)) { add(WbCodeDecision.Exclude, "не найден в системе"); continue; }
                add(WbCodeDecision.Retry, "код проверки Честного знака: " + (entry.ErrorMessage ?? entry.ErrorCode.ToString())); continue;
            }
            var status = info.Status?.ToUpperInvariant() ?? "";
            // Statuses missing from CisStatuses.NamesRu, including an empty one, are retried.
            if (!CisStatuses.NamesRu.ContainsKey(status)) { add(WbCodeDecision.Retry, "код не найден или статус не распознан"); continue; }
            if (status != "INTRODUCED") { add(WbCodeDecision.Exclude, status == "APPLIED" ? "уже нанесен (применен)" : "не в обороте: статус «" + CisStatuses.ToRu(status) + "»"); continue; }
            if (info.MarkWithdraw == true) { add(WbCodeDecision.Exclude, "код выведен из оборота (сводный признак)"); continue; }
            if (!string.IsNullOrWhiteSpace(info.StatusEx) && !string.Equals(info.StatusEx, "AVAILABLE", StringComparison.OrdinalIgnoreCase)) { add(WbCodeDecision.Exclude, "недоступен: " + ApiDictionaries.Format(ApiDictionaries.StatusExtensions, info.StatusEx)); continue; }
            if (!InputValidation.TryNormalizeInn(info.OwnerInn ?? "", out var owner)) { add(WbCodeDecision.Retry, "в API Честного знака некорректно указан владелец кода"); continue; }
            // The owner must be the seller; a code owned by the buyer or by anyone else is
            // excluded, and the reason says which.
            if (!InputValidation.InnsEqual(owner, source.SellerInn))
            {
                add(WbCodeDecision.Exclude, InputValidation.InnsEqual(owner, source.BuyerInn) ? "владелец соответствует получателю WB" : "владелец кода: " + owner);
                continue;
            }
            add(WbCodeDecision.Ready, "допуск к поступлению подтвержден Честным знаком");
        }
        return new(source, rows.AsReadOnly());
    }

    /// <summary>
    /// An error code counts only when present and not null, empty text or "0".
    /// </summary>
    private static bool HasError(JsonElement error) => error.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && error.ToString() is not ("" or "0");
    /// <summary>
    /// Codes that fail normalization give null, so those items end up in the retry branch.
    /// </summary>
    private static string? Key(string? code) { if (string.IsNullOrWhiteSpace(code)) return null; try { return EdoIdentificationCode.Normalize(code); } catch (InvalidDataException) { return null; } }

    public WbAcceptanceReport CreateDraft()
    {
        if (!CanCreateDraft) throw new InvalidOperationException(RetryCount > 0 ? "нельзя формировать документ, пока есть строки без подтвержденного статуса" : "в документе нет кодов, допущенных к поступлению");
        // Each item is copied with Problem cleared when ready and set to its reason otherwise, so
        // excluded rows stay in the draft with an explanation.
        return new()
        {
            Number = Source.Number,
            Date = Source.Date,
            SellerInn = Source.SellerInn,
            BuyerInn = Source.BuyerInn,
            Items = [.. Rows.Select(x => x.Item with { Problem = x.Decision == WbCodeDecision.Ready ? "" : x.Reason })]
        };
    }
}
