using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>The codes table's text search over a column of its CisResult rows.</summary>
public class CodesColumnFilterTests
{
    [Fact]
    public void A_search_keeps_the_rows_whose_column_holds_the_text_and_everywhere_searches_each_column()
    {
        var rows = new[]
        {
            new CisResult { Cis = "0104607014000223215KCnWOE", Brand = "Alfa", Status = "INTRODUCED" },
            new CisResult { Cis = "0104607014000230215ZXcvBN", Brand = "Beta", OwnerName = "ООО «Альфа»" },
            new CisResult { Cis = "0104607014000247215QWerTY", Brand = "Gamma" },
        };
        string[] Found(string key, string search) =>
            rows.Where(row => CodeColumnFilter.Matches(row, key, "all", ["brand", "owner", "status"], search))
                .Select(row => row.Cis!).ToArray();

        Assert.Equal([rows[0].Cis!], Found("brand", "ALF"));
        // The status column searches the shown (Russian) status, not the service's code.
        Assert.Equal([rows[0].Cis!], Found("status", CisStatuses.NamesRu["INTRODUCED"].ToUpperInvariant()));
        Assert.Empty(Found("status", "INTRODUCED"));
        Assert.Equal([rows[1].Cis!], Found("all", "альфа"));
        Assert.Empty(Found("unknown", "a"));
    }
}
