namespace ChestnyZnakCli;

/// <summary>
/// The codes table's text search over a column of its rows (MainWindow's "Искать в" list, whose
/// keys are the literals of <see cref="Value"/>).
/// </summary>
internal static class CodeColumnFilter
{
    /// <summary>
    /// Whether a row's column contains the search text, ignoring case in the current culture. With
    /// the "all columns" key each of <paramref name="columnKeys"/> is searched and the row passes if
    /// any column contains the text.
    /// </summary>
    public static bool Matches(CisResult row, string key, string allKey, IEnumerable<string> columnKeys, string search) =>
        key == allKey
            ? columnKeys.Any(column => Value(row, column).Contains(search, StringComparison.CurrentCultureIgnoreCase))
            : Value(row, key).Contains(search, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Maps a search column key to the row text it searches; unknown keys yield an empty string,
    /// which never contains non-empty search text, so such a key matches no row.
    /// </summary>
    public static string Value(CisResult row, string key) => key switch
    {
        "cis" => row.Cis ?? "",
        "gtin" => row.Gtin ?? "",
        "product" => row.ProductName ?? "",
        "barcode" => row.MarketplaceBarcode,
        "group" => row.RegistryGroupDisplay,
        "brand" => row.Brand ?? "",
        "owner" => row.OwnerName ?? "",
        "inn" => row.OwnerInn ?? "",
        "producer" => row.ProducerName ?? "",
        "producer_inn" => row.ProducerInn ?? "",
        "tnved" => row.TnVedEaes ?? "",
        "status" => row.StatusDisplay,
        "status_ex" => row.StatusExDisplay,
        "emission" => row.EmissionDateDisplay,
        "introduced" => row.IntroducedDateDisplay,
        "type" => row.EmissionTypeDisplay,
        "crypto" => row.CryptoTailDisplay,
        "package" => row.PackageTypeDisplay,
        "withdraw" => row.MarkWithdrawDisplay,
        "transfer" => row.TransferDocumentId ?? "",
        "transfer_info" => row.TransferDocumentInfo ?? "",
        "certs" => row.CertDocuments ?? "",
        "licences" => row.Licences ?? "",
        "catalog_attributes" => row.CatalogAttributes ?? "",
        _ => ""
    };
}
