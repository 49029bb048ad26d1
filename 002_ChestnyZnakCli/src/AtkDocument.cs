using System.Text.Json;
using System.Text.Json.Nodes;

namespace ChestnyZnakCli;

/// <summary>
/// What cises/info said about one code of an ATK composition: its group, owner, statuses,
/// emission, package type, TN VED, parent and children, and the error the service gave for it.
/// </summary>
public sealed record AtkCode(string Code, string Group, string Owner, string Status, string Special, string Emission,
    string Package, string Tnved, string Parent, List<string> Children, string Error);

/// <summary>
/// The document of an ATK operation (the workspace's operations): the top-level codes that form a
/// new aggregate, the codes added to or taken from another owner's aggregate, or the aggregates
/// that are disbanded.
/// </summary>
public static class AtkDocument
{
    /// <summary>
    /// The document's bytes. They hold nothing but the arguments, in the order given, so the same
    /// arguments always give the same bytes (the workspace names its journal after their hash).
    /// Throws when the arguments cannot make a document; no code is looked up here.
    /// </summary>
    public static byte[] Build(string operation, string inn, IReadOnlyList<string> roots, string target = "", string action = "")
    {
        if (operation is not ("ВЫВОД_ИЗ_ОБОРОТА" or "ИСП_ИНОГО_ВЛАДЕЛЬЦА" or "ДАННЫЕ_ЧУЖОГО_ТУ"))
            throw new InvalidOperationException("Неизвестная операция АТК: " + operation);
        if (!InputValidation.TryNormalizeInn(inn, out var participant))
            throw new InvalidOperationException("ИНН участника указан неверно: " + inn);
        if (roots.Count == 0 || roots.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("Укажите коды верхнего уровня, по одному в строке");
        var document = new JsonObject { ["participant_inn"] = participant };
        if (operation == "ИСП_ИНОГО_ВЛАДЕЛЬЦА")
        {
            // The other owner's aggregate is changed: action "4" adds the codes to it, "3" takes
            // them out of it.
            if (string.IsNullOrWhiteSpace(target))
                throw new InvalidOperationException("Укажите код агрегата другого владельца");
            if (action is not ("3" or "4"))
                throw new InvalidOperationException("Неизвестное действие с агрегатом: " + action);
            document["atk"] = target;
            document["action"] = action;
        }
        var codes = new JsonArray(roots.Select(code => (JsonNode?)JsonValue.Create(code)).ToArray());
        // Disbanding lists the aggregates themselves; the other operations list their contents.
        document[operation == "ДАННЫЕ_ЧУЖОГО_ТУ" ? "atk_list" : "cis_list"] = codes;
        return JsonSerializer.SerializeToUtf8Bytes(document);
    }
}
