/*
 * Turns a ЧЗ processing response, given as a JSON string, into a status and an error text, and
 * classifies that status as accepted, finally refused or still pending. Parse reads the status and
 * gathers error texts through ErrorText, which flattens nested arrays and objects; for a refused
 * document, Description passes the error through Explain, which adds a hint chosen by words found
 * in the text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ChestnyZnakCli;

// Результат обработки документа в ЧЗ парсится из статуса и текстов ошибок, которые приходят строкой JSON.
public sealed record DocumentProcessingResult(string Status, string Error)
{
    public bool Success => Status == ДокументСтатусы.Выполнен;

    // The status at which the check of a sent document stops without a final result
    // (SubmittedDocumentCheck): the remarking window then reads the codes' statuses as after success.
    public const string InvalidArguments = UiText.StatusWaitAcceptance;

    // Документ окончательно не принят (отказано, либо сервер не смог обработать).
    public bool Failed => Status is ДокументСтатусы.Отказано or ДокументСтатусы.Отклонен
        or ДокументСтатусы.ОтказаноИсключительно or ДокументСтатусы.ОшибкаОбработки or ДокументСтатусы.Ошибка
        or ДокументСтатусы.Отменен or ДокументСтатусы.ОшибкаРазбора;

    // Итог получен: документ принят или окончательно не принят.
    public bool Final => Success || Failed;

    /// <summary>
    /// Only a refused document gets its error explained; any other non-final status, e.g. a pending
    /// one, is reported as its raw status text.
    /// </summary>
    public string Description => Success
        ? "Документ принят к учету в ЧЗ."
        : Failed
            ? "Отказ системы ЧЗ: " + Explain(Error)
            : "Система ЧЗ не приняла документ, статус: " + Status + ".";

    public static DocumentProcessingResult Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);

        JsonElement root = document.RootElement;
        // A response wrapped in an array is read from its first element; an empty array yields a
        // default element of kind Undefined, which falls into the unrecognized case below.
        if (root.ValueKind is JsonValueKind.Array)
            root = root.EnumerateArray().FirstOrDefault();

        if (root.ValueKind is not JsonValueKind.Object)
            return new DocumentProcessingResult(ДокументСтатусы.Пусто, "Ответ системы ЧЗ пуст или не распознан");

        // Trimming and upper-casing keep the status comparisons independent of case and spacing; a
        // missing property gives the empty status, which is not in the Failed list, so Final stays
        // false.
        string status = root.TryGetProperty("status", out JsonElement statusNode)
            ? statusNode.ToString().Trim().ToUpperInvariant()
            : ДокументСтатусы.Пусто;

        List<string> fields = ["error", "errors", "errorMessage", "message"];
        List<string> texts = [];
        foreach (string field in fields)
        {
            if (root.TryGetProperty(field, out JsonElement node) && node.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                texts.Add(ErrorText(node));
        }

        // Empty pieces are dropped and repeats removed, so error "A" plus message "A" give just
        // "A"; the order follows the field list above.
        return new DocumentProcessingResult(status, string.Join("; ", texts.Where(x => x.Length > 0).Distinct()));
    }

    /// <summary>
    /// Works recursively: array items are joined without empties or repeats, object properties
    /// become "name: text" even when the text is empty, and strings give their value without
    /// quotes.
    /// </summary>
    public static string ErrorText(JsonElement node) => node.ValueKind switch
    {
        JsonValueKind.Array => string.Join("; ", node.EnumerateArray().Select(ErrorText).Where(x => x.Length > 0).Distinct()),
        JsonValueKind.Object => string.Join("; ", node.EnumerateObject().Select(p => p.Name + ": " + ErrorText(p.Value))),
        JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
        _ => node.ToString()
    };

    public static string Explain(string raw)
    {
        string text = raw?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return "подробности не сообщены системой";

        // Error text that itself holds JSON is flattened the same way as in Parse; text that only
        // looks like JSON stays as it was.
        if (text.StartsWith('{') || text.StartsWith('['))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                text = ErrorText(document.RootElement);
            }
            catch (JsonException)
            {
                // Оставляем исходный текст, когда это не корректный JSON.
            }
        }

        // The general hint set here is replaced by the checks below, and the first matching check
        // wins, so a text with both "КП" and "ВЕРНЫЙ" gets that hint even if it also says
        // "выведен".
        string hint = text.Contains("exemplarId", StringComparison.OrdinalIgnoreCase) ||
                      text.Contains("УДАЛЕН", StringComparison.OrdinalIgnoreCase) ||
                      text.Contains("выведен", StringComparison.OrdinalIgnoreCase)
            ? "обычно это код, который уже использовался ранее или выведен из оборота (после сбоя ЧЗ его могли выдать повторно); нужен другой код"
            : string.Empty;

        if (text.Contains("КП", StringComparison.OrdinalIgnoreCase) && text.Contains("ВЕРНЫЙ", StringComparison.OrdinalIgnoreCase))
            hint = "система не принимает код маркировки с товарным кодом (КП) Верный ЧЗ (0101): выбери печать со старым типом или регистрируй с включенным кодом Верный ЧЗ";
        else if (text.Contains("выведен", StringComparison.OrdinalIgnoreCase))
            hint = "код уже выведен из оборота (введен в оборот, продан или испорчен); использовать его повторно нельзя";
        else if (text.Contains("КиЗ к заказу", StringComparison.OrdinalIgnoreCase))
            hint = "код не принадлежит кода маркировки коллекции: выбери правильный размер для этой уже произведённой коллекции";
        else if (text.Contains("ПРО", StringComparison.OrdinalIgnoreCase))
            hint = "имя товара (ПРО) отклонено классификатором системы ЧЗ: обрати внимание на минимум 4 цифры в размере, если НЕТ размера, должно быть НЕТ 0000";

        return hint + ". Детали: " + text;
    }
}
