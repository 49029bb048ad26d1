namespace ChestnyZnakCli;

/// <summary>
/// One marketplace order row; SourceRow ties it back to its row in the source file.
/// </summary>
public sealed record MarketplaceItem(
    int SourceRow,
    string Name,
    string Article,
    string Size,
    string Barcode,
    string Code,
    string Gtin,
    decimal Quantity,
    string Problem)
{
    /// <summary>
    /// Unit price stated in the source file; null when the file gives none.
    /// </summary>
    public decimal? Price { get; init; }
    public decimal? Total => Price * Quantity;
}
