namespace ChestnyZnakCli;

/// <summary>Card (order) types of a SUZ order line.</summary>
public static partial class SuzCardType
{
    // Ordinary individual codes; also what an unresolved component card falls back to.
    public const string Standard = SuzReference.CisTypeUnit;
    public const string Bundle = "BUNDLE";
    // The two set types: SuzOrderLine.IsSet knows a set line by these values.
    public const string SetMarkedApi = "8";
    public const string SetMarked = "13";
    public const string Package24 = "GROUP";

    // The order types as the catalog picker lists them, in its order.
    public const string Product = Standard;
    public const string Tobacco = Bundle;
    public const string Footwear = SetMarkedApi;
    public const string Clothes = SetMarked;
    public const string Water = Package24;
}
