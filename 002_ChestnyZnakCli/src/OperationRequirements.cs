namespace ChestnyZnakCli;

/// <summary>Limits of SUZ that decide how order lines are split into orders.</summary>
public static class OperationRequirements
{
    /// <summary>At most this many products (GTIN lines) go into one SUZ order.</summary>
    public const int MaxProductsPerOrder = 10;

    /// <summary>
    /// Above this quantity a line may only stand alone in its order (up to 2,000,000 codes); in an
    /// order with several lines each line is limited to it.
    /// </summary>
    public const int MaxQuantityInSharedOrder = 150_000;

    /// <summary>
    /// Splits the lines into SUZ orders, keeping their order. A line above
    /// MaxQuantityInSharedOrder gets an order of its own; the others fill the first order that has
    /// room (fewer than MaxProductsPerOrder lines) and no line of the same GTIN yet, since a GTIN
    /// may appear only once in an order. Quantities are not checked here: the caller checks each
    /// line against the order it landed in.
    /// </summary>
    public static List<List<SuzOrderLine>> SplitSuzOrders(List<SuzOrderLine> lines)
    {
        var orders = new List<List<SuzOrderLine>>();
        var shared = new List<List<SuzOrderLine>>();
        foreach (var line in lines)
        {
            if (line.Quantity > MaxQuantityInSharedOrder)
            {
                orders.Add([line]);
                continue;
            }
            var order = shared.FirstOrDefault(o => o.Count < MaxProductsPerOrder &&
                                                   !o.Any(other => SameGtin(other.Gtin, line.Gtin)));
            if (order is null)
            {
                order = [];
                shared.Add(order);
                orders.Add(order);
            }
            order.Add(line);
        }
        return orders;
    }

    // Valid GTINs are compared in their 14-digit form, so "4601234567890" and "04601234567890"
    // are one; anything else is compared as trimmed text.
    private static bool SameGtin(string a, string b) =>
        string.Equals(InputValidation.ToGtinKey(a) ?? a.Trim(), InputValidation.ToGtinKey(b) ?? b.Trim(), StringComparison.Ordinal);
}
