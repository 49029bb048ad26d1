/*
 * Exercises CodePoolStore's SQLite code pool through its public calls. Codes are upserted per
 * order and found by serial fragment. They are taken oldest first and moved between the available,
 * printed, applied and introduced statuses. Each code joins a part beginning with the GTIN to a
 * tail after the group separator, as scanned codes do.
 */
using Microsoft.Data.Sqlite;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The code pool (CodePoolStore, SQLite): codes of an order stored, searched, taken oldest first,
/// marked printed, applied and introduced. The database lives in the data folder, which is a
/// temporary folder of the test's own.
/// </summary>
public class PoolStoreTests : DataFolderTest
{
    private const string Inn = "7707083893";
    private const string Group = "lp";
    private const string Gtin = "04600000000017";
    private const string Method = "PRODUCTION";
    private const string Gs = "\u001d";

    private static readonly string CodeA = "0104600000000017215AAAAAAAAAAAAA" + Gs + "93Ab1+";
    private static readonly string CodeB = "0104600000000017215BBBBBBBBBBBBB" + Gs + "93Ab2+";
    private static readonly string CodeC = "0104600000000017215CCCCCCCCCCCCC" + Gs + "93Ab3+";


    /// <summary>
    /// Pooled SQLite connections can keep the database file open, so they are released before the
    /// base disposal runs.
    /// </summary>
    public override void Dispose()
    {
        SqliteConnection.ClearAllPools();
        base.Dispose();
    }

    /// <summary>
    /// Sums the per-group counts by status to give the pool's totals, for example {available: 1,
    /// printed: 2}.
    /// </summary>
    private static Dictionary<string, int> CountsByStatus() =>
        CodePoolStore.LoadGroups(Inn, Group).GroupBy(g => g.Status).ToDictionary(g => g.Key, g => g.Sum(x => x.Count));

    [Fact]
    public void Codes_of_an_order_are_found_taken_oldest_first_and_marked_printed()
    {
        CodePoolStore.Upsert(Inn, Group, "order-1", Gtin, Method, [CodeA, CodeB, CodeC]);

        // A fragment of the serial finds the one matching code along with its order and status.
        var found = Assert.Single(CodePoolStore.Search(Inn, "BBBBBBBB", 10));
        // Asking for 2 codes returns A and B, the first two inserted, leaving C.
        var taken = CodePoolStore.LoadCodes(Inn, Group, "order-1", Gtin, CodePoolStore.StatusAvailable, 2);
        // Marking the taken codes moves them to printed, sets their print count to 1 and records
        // the release method as the prepared document type.
        CodePoolStore.MarkPrintQueued(Inn, taken, SuzReference.ReleaseMethodWarehouse);

        Assert.Equal((CodeB, "order-1", CodePoolStore.StatusAvailable), (found.Code, found.OrderId, found.Status));
        Assert.Equal([CodeA, CodeB], taken);
        // A null order id lists available codes of every order for the GTIN.
        Assert.Equal([CodeC], CodePoolStore.LoadCodes(Inn, Group, null, Gtin, CodePoolStore.StatusAvailable));
        Assert.Equal(new Dictionary<string, int> { [CodePoolStore.StatusAvailable] = 1, [CodePoolStore.StatusPrinted] = 2 }, CountsByStatus());
        var printed = Assert.Single(CodePoolStore.Search(Inn, "AAAAAAAA", 10));
        Assert.Equal((1, SuzReference.ReleaseMethodWarehouse), (printed.PrintCount, printed.PreparedDocumentType));
    }

    [Fact]
    public void Applied_and_introduced_codes_leave_the_stock_for_good()
    {
        CodePoolStore.Upsert(Inn, Group, "order-1", Gtin, Method, [CodeA, CodeB, CodeC]);

        CodePoolStore.MarkApplied(Inn, [CodeA]);
        CodePoolStore.MarkIntroduced(Inn, [CodeB]);
        // Queuing all three for print and then returning them touches only C. A stays applied and
        // B introduced, and C ends available again.
        CodePoolStore.MarkPrintQueued(Inn, [CodeA, CodeB, CodeC], SuzReference.ReleaseMethodWarehouse);
        CodePoolStore.ReturnToPool(Inn, [CodeA, CodeB, CodeC]);

        Assert.Equal([CodeC], CodePoolStore.LoadCodes(Inn, Group, null, Gtin, CodePoolStore.StatusAvailable));
        Assert.Equal(new Dictionary<string, int>
        {
            [CodePoolStore.StatusAvailable] = 1,
            [CodePoolStore.StatusApplied] = 1,
            [CodePoolStore.StatusIntroduced] = 1,
        }, CountsByStatus());
    }

    [Fact]
    public void Codes_of_an_order_loaded_again_keep_their_print_status_and_come_once()
    {
        CodePoolStore.Upsert(Inn, Group, "order-1", Gtin, Method, [CodeA, CodeB]);
        CodePoolStore.MarkPrintQueued(Inn, [CodeA], SuzReference.ReleaseMethodWarehouse);

        // Upserting again skips the blank entry and stores duplicate B once. A keeps its printed
        // status instead of being reset to available.
        CodePoolStore.Upsert(Inn, Group, "order-1", Gtin, Method, [CodeB, " ", CodeA, CodeB]);

        Assert.Equal(new Dictionary<string, int> { [CodePoolStore.StatusAvailable] = 1, [CodePoolStore.StatusPrinted] = 1 }, CountsByStatus());
        Assert.Equal([CodeB], CodePoolStore.LoadCodes(Inn, Group, null, null, CodePoolStore.StatusAvailable));
    }

    [Fact]
    public void The_order_of_a_code_is_found_without_a_product_group()
    {
        CodePoolStore.Upsert(Inn, Group, "order-1", Gtin, Method, [CodeA]);
        CodePoolStore.Upsert(Inn, Group, "order-2", Gtin, Method, [CodeB]);
        // The code is reduced to its identification part, which is then looked up across orders.
        var identification = MarkingCodeStructure.ForTrueApi(CodeA, null);

        Assert.Equal(["order-1"], CodePoolStore.FindOrderIdsForCode(Inn, null, identification));
        // A group filter that differs from the stored "lp" finds no orders.
        Assert.Empty(CodePoolStore.FindOrderIdsForCode(Inn, "milk", identification));
    }
}
