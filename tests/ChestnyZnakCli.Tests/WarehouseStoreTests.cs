/*
 * Exercises the warehouse store through its public calls. Two prints on one day land in a single
 * report whose code list keeps each code once, and SUZ updates move that report from sent to
 * processed and archived. A rejection keeps it open with SUZ's text, and a store file cut short on
 * disk makes a later change throw without being rewritten.
 */
namespace ChestnyZnakCli.Tests;

/// <summary>
/// The warehouse reports (WarehouseStore): codes printed from the warehouse page gather in a draft
/// report per day, which follows the status of its SUZ utilisation reports. The store's file lives
/// in the user's local application data, here a temporary folder of the test's own.
/// </summary>
public class WarehouseStoreTests : DataFolderTest
{
    private const string Inn = "7707083893";
    private const string Group = "lp";
    private const string Method = "PRODUCTION";


    [Fact]
    public void Prints_of_a_day_share_a_report_that_is_archived_once_suz_processed_it()
    {
        var day = new DateTime(2026, 3, 2);
        var report = WarehouseStore.AddPrinted(Inn, Group, Method, day, ["code-1", "code-2"]);
        // The same INN, group, method and day return the existing report, so code-2 given twice is
        // kept once: code-1, code-2, code-3.
        var same = WarehouseStore.AddPrinted(Inn, Group, Method, day, ["code-2", "code-3"]);

        WarehouseStore.UpdateFromSuz(Inn, report.Id, ["suz-1"], "IN_PROGRESS", "");
        var sent = Assert.Single(WarehouseStore.Load(Inn).Reports);
        // This update carries the full list of SUZ report ids, and the SUCCESS status is what
        // marks the report processed and archived.
        WarehouseStore.UpdateFromSuz(Inn, report.Id, ["suz-1", "suz-2"], "SUCCESS", "");
        var processed = Assert.Single(WarehouseStore.Load(Inn).Reports);

        Assert.Equal(report.Id, same.Id);
        Assert.Equal((WarehouseReport.Sent, false), (sent.Status, sent.Archived));
        Assert.Equal((WarehouseReport.Processed, true), (processed.Status, processed.Archived));
        Assert.Equal(["code-1", "code-2", "code-3"], processed.Codes);
        Assert.Equal(["suz-1", "suz-2"], processed.ReportIds);
        // The production date is the print day as day.month.year: 2 March 2026 gives 02.03.2026.
        Assert.Equal("02.03.2026", processed.ProductionDate);
    }

    [Fact]
    public void Rejected_report_stays_open_with_the_reason()
    {
        var report = WarehouseStore.AddPrinted(Inn, Group, Method, new DateTime(2026, 3, 2), ["code-1"]);

        // The status arrives in lower case and the ids hold a blank and a repeat; the store still
        // maps it to Error and keeps suz-1 once.
        WarehouseStore.UpdateFromSuz(Inn, report.Id, ["suz-1", " ", "suz-1"], "rejected", "Коды не нанесены");

        var stored = Assert.Single(WarehouseStore.Load(Inn).Reports);
        Assert.Equal((WarehouseReport.Error, "Коды не нанесены", false), (stored.Status, stored.StatusText, stored.Archived));
        Assert.Equal(["suz-1"], stored.ReportIds);
    }

    [Fact]
    public void A_store_file_that_cannot_be_read_is_not_overwritten_by_a_change()
    {
        WarehouseStore.AddPrinted(Inn, Group, Method, new DateTime(2026, 3, 2), ["code-1"]);
        var file = Assert.Single(Directory.GetFiles(DataHome, "*.json", SearchOption.AllDirectories));
        var text = File.ReadAllText(file);
        // Keeping only the first half of the text leaves JSON that cannot be parsed.
        File.WriteAllText(file, text[..(text.Length / 2)]);

        Assert.ThrowsAny<System.Text.Json.JsonException>(() => WarehouseStore.AddPrinted(Inn, Group, Method, new DateTime(2026, 3, 3), ["code-2"]));

        // The failed change left the half file byte for byte as it was.
        Assert.Equal(text[..(text.Length / 2)], File.ReadAllText(file));
    }
}
