namespace ChestnyZnakCli;

/// <summary>Тексты Национального каталога для пользователя.</summary>
internal static class НацкаталогТексты
{
    private const string CatalogPrefix = "Национальный каталог: ";

    /// <summary>
    /// A request status of the catalog client as the catalog window shows it: the window is the
    /// catalog's, so the leading «Национальный каталог: » is dropped and the rest starts with a
    /// capital, e.g. "Национальный каталог: выпуск GTIN" gives "Выпуск GTIN". Other text stays.
    /// </summary>
    public static string СтатусДляПользователя(string status)
    {
        var text = (status ?? "").Trim();
        if (!text.StartsWith(CatalogPrefix, StringComparison.Ordinal) || text.Length == CatalogPrefix.Length) return text;
        text = text[CatalogPrefix.Length..];
        return char.ToUpper(text[0]) + text[1..];
    }
}
