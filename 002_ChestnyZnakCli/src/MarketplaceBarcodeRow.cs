namespace ChestnyZnakCli;

/// <summary>
/// One product in the marketplace barcode editor: its GTIN, name and article (Id), and the
/// marketplace barcode kept for it.
/// </summary>
public sealed class MarketplaceBarcodeRow
{
    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Barcode { get; set; } = "";
}
