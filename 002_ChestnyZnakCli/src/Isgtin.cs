namespace ChestnyZnakCli;

/// <summary>Checks of GTINs taken for SUZ orders.</summary>
public static class Isgtin
{
    /// <summary>Exactly 14 ASCII digits with a valid GS1 check digit: the form SUZ orders carry.</summary>
    public static bool IsStrictValid(string gtin) =>
        gtin.Length == 14 && InputValidation.TryNormalizeGtin(gtin, out _);

    /// <summary>A catalog card usable for an order: its GTIN is a strict 14-digit GTIN.</summary>
    public static bool ValidateProductCard(ProductCardInfo card) =>
        card.Gtin is { } gtin && IsStrictValid(gtin);
}
