/*
 * Opens a set-assembly window for a selection of marking codes and gives it two callbacks: one
 * returns candidate codes for a GTIN, the other orders missing components. Create removes
 * duplicate set codes, indexes set and document codes by parsed GTIN, and hashes the sorted code
 * identifiers into a workflow id. OrderComponentsAsync tags new orders with a comment built from
 * that id. A later call for the same composition then finds and returns the stored orders instead
 * of ordering again; otherwise it confirms with the user and creates orders part by part.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace ChestnyZnakCli;

internal static class CheckedSetWorkflow {
    internal static SetAssemblyWindow Create(Window owner, TrueApiClient client,
        NationalCatalogClient catalog, Func<SuzClient> suz, string thumbprint, string inn,
        string group, string releaseMethod, IEnumerable<string> setCodes,
        IEnumerable<string> documentCodes, string source) {
        // Ordinal deduplication keeps first-seen order, so a code picked twice is counted and
        // hashed once.
        var sets = setCodes.Distinct(StringComparer.Ordinal).ToList();
        var setGtins = sets.ToLookup(code => MarkingCodeStructure.Parse(code).Gtin);
        var available = documentCodes.ToLookup(code => MarkingCodeStructure.Parse(code).Gtin);
        // Sorting the identifiers before hashing makes the id independent of selection order:
        // picking B then A gives the same id as A then B. The id is "checked:" plus the first 20
        // uppercase hex digits of the SHA-256.
        var workflowId = "checked:" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join(Environment.NewLine,
                sets.Select(code => MarkingCodeStructure.Split(code).Item1)
                    .OrderBy(id => id, StringComparer.Ordinal))))).Substring(0, 20);
        // For candidate lookup, an empty GTIN yields all sets; otherwise the GTIN is left-padded
        // to 14 digits, so 4601234567890 becomes 04601234567890. A selected set's GTIN yields that
        // set's codes; any other GTIN merges document codes with every pooled code for the INN and
        // group, without duplicates.
        return new SetAssemblyWindow(client, catalog, suz, thumbprint, inn, group,
            workflowId, releaseMethod, gtin => gtin.Length == 0 ? sets :
            setGtins.Contains(gtin = gtin.PadLeft(14, '0')) ? setGtins[gtin].ToList() :
            available[gtin].Concat(CodePoolStore.LoadCodes(inn, group, null, gtin, null, int.MaxValue))
                .Distinct(StringComparer.Ordinal).ToList(),
            missing => OrderComponentsAsync(owner, catalog, suz, inn, group,
                workflowId, releaseMethod, missing), source +
                $" - {sets.Count} выбранных сборок") {
            Owner = owner
        };
    }

    static async Task<IReadOnlyList<string>> OrderComponentsAsync(Window owner,
        NationalCatalogClient catalog, Func<SuzClient> suz, string inn, string group,
        string workflowId, string releaseMethod, IReadOnlyDictionary<string, int> missingComponents) {
        var orderComment = SetCompositionCalculator.ComponentOrderComment(workflowId);
        // Orders already tagged with this workflow id under the INN are reused, which stops a
        // repeated run from ordering the same components twice.
        var existingOrders = SetCompositionCalculator.ExistingComponentOrderIds(
            Settings.LoadSuzOrderComments(inn), workflowId);
        if (existingOrders.Count > 0) {
            MessageBox.Show(owner,
                $"Для этого маркированного состава уже есть заказ кодов нужного типа: {string.Join(", ", existingOrders)}." +
                Environment.NewLine + Environment.NewLine +
                "Повторный platform-заказ не создан, чтобы не заказать те же компоненты дважды.",
                "Компоненты уже заказаны", MessageBoxButton.OK, MessageBoxImage.Information);
            return existingOrders;
        }
        // Zero or negative shortfalls are dropped and GTINs padded; two keys that pad to the same
        // GTIN would make ToDictionary throw.
        var requirements = missingComponents
            .Where(x => x.Value > 0)
            .ToDictionary(x => x.Key.PadLeft(14, '0'), x => x.Value, StringComparer.Ordinal);
        if (requirements.Count == 0) return [];
        var cards = await catalog.GetProductInfoAsync([.. requirements.Keys]);
        var names = cards.Where(c => !string.IsNullOrWhiteSpace(c.Gtin))
            .GroupBy(c => c.Gtin!.PadLeft(14, '0'))
            .ToDictionary(g => g.Key, g => g.First().GoodName ?? "Без наименования",
                StringComparer.Ordinal);
        var details = string.Join(Environment.NewLine, requirements.Select(x =>
            $"• GTIN {x.Key} — {names.GetValueOrDefault(x.Key, "не найден в каталоге")} — {x.Value} шт."));
        // Yes is the default button; any other result, including closing the dialog, returns an
        // empty list and orders nothing.
        if (MessageBox.Show(owner,
            $"Для выполнения сборки не хватает этих компонентов:{Environment.NewLine}{Environment.NewLine}" +
            $"{details}{Environment.NewLine}{Environment.NewLine}Создать platform-заказы?",
            "Недостающие компоненты", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.Yes) != MessageBoxResult.Yes) return [];

        var orderLines = requirements.Select(x => new SuzOrderLine(x.Key,
            names.GetValueOrDefault(x.Key, "GTIN " + x.Key), "Без наименования",
            "Без ассортимента СУЗ", x.Value, SuzCardType.Product)).ToList();
        var orderedIds = new List<string>();
        foreach (var part in OperationRequirements.SplitSuzOrders(orderLines)) {
            // The filter catches only once at least one order exists: a failure on the first part
            // propagates to the caller, while a later failure shows a warning and stops the
            // remaining parts.
            try {
                var products = part.Select(line => new SuzOrderProduct {
                    Gtin = line.Gtin,
                    Quantity = line.Quantity,
                    CisType = SuzCardType.Product,
                    TemplateId = SuzCardType.Template(group, SuzCardType.Product)
                }).ToList();
                // A response without an order id is turned into an exception, so it is handled
                // like a failed request.
                var id = (await suz().CreateOrderAsync(group, products, releaseMethod)).OrderId
                    ?? throw new InvalidOperationException("ГИС МТ не вернуло номер заказа.");
                orderedIds.Add(id);
                // Method and comment are stored right after each order is created, so the next run
                // still recognises orders made before a later failure.
                Settings.RememberSuzOrderMethod(inn, id, releaseMethod);
                Settings.RememberSuzOrderComment(inn, id, orderComment);
            } catch (Exception ex) when (orderedIds.Count > 0) {
                MessageBox.Show(owner, $"Создано заказов: {orderedIds.Count}, но этот шаг не выполнен: {ex.Message}{Environment.NewLine}{Environment.NewLine}Проверьте созданные заказы перед повторным запуском.", "Создание заказа остановлено", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
            }
        }
        if (orderedIds.Count > 0) MessageBox.Show(owner,
            $"Создано заказов: {orderedIds.Count}.{Environment.NewLine}{Environment.NewLine}" +
            "Сборка не запущена автоматически: запуск выполняется отдельно нажатием «Начать выполнение заказа».",
            "Заказы созданы", MessageBoxButton.OK, MessageBoxImage.Information);
        return orderedIds;
    }
}
