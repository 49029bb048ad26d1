using System.Text;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The order window's codes beneath the screen: blocks kept in the local code archive
/// (SuzCodeArchive) and restored for a whole order (OrderInfo.LoadArchivedCodes), an order split
/// into several SUZ orders kept in the split-order store (SuzOrderGroups) and taken as one, and
/// the codes exported as CSV for the collector. The window's own merging of the listed orders
/// (SuzOrderWindow.GroupOrders) sits in the WPF class; what is tested is the store it reads and the
/// merged order it builds (OrderInfo with its parts). Everything is written under a temporary
/// folder: the archive's root is given, and the data folder is the test's own.
/// </summary>
[Collection("data folder")]
public class SuzOrderCodesTests : IDisposable
{
    private const string Gs = "\u001d";
    private const string GtinA = "04600000000017";
    private const string GtinB = "04600000000024";
    private const string Scope = "sandbox|7707083893/3f2c5a1e-0b7d-4c52-9a3e-2f6d8b1c4e70";

    private static readonly string CodeA1 = "01" + GtinA + "215AAAAAAAAAAAA1" + Gs + "93Ab1+";
    private static readonly string CodeA2 = "01" + GtinA + "215AAAAAAAAAAAA2" + Gs + "93Ab2+";
    private static readonly string CodeA3 = "01" + GtinA + "215AAAAAAAAAAAA3" + Gs + "93Ab3+";
    private static readonly string CodeB1 = "01" + GtinB + "215BBBBBBBBBBBB1" + Gs + "93Bb1+";
    private static readonly string CodeB2 = "01" + GtinB + "215BBBBBBBBBBBB2" + Gs + "93Bb2+";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "suz-order-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SuzOrderCodesTests()
    {
        // The data folder must exist: local application data names no folder that does not.
        Directory.CreateDirectory(Path.Combine(_folder, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_folder, recursive: true);
    }

    private string Archive => Path.Combine(_folder, "archive");

    private static OrderCodesResponse Block(string? id, params string[] codes) => new() { BlockId = id, Codes = [.. codes] };

    private static OrderInfo Order(string id, params string[] gtins) =>
        new() { OrderId = id, Buffers = gtins.Select(gtin => new OrderBufferInfo { Gtin = gtin, TotalCodes = 10 }).ToList() };

    [Fact]
    public void An_order_s_codes_saved_block_by_block_are_restored_for_the_whole_order_of_its_station()
    {
        var order = Order("order-1", GtinA, GtinB);

        SuzCodeArchive.Save(Scope, "order-1", GtinA, Block("block-1", CodeA1, CodeA2), Archive);
        SuzCodeArchive.Save(Scope, "order-1", GtinA, Block("block-2", CodeA3), Archive);
        SuzCodeArchive.Save(Scope, "order-1", GtinB, Block(null, CodeB1, CodeB2), Archive);

        Assert.Equal([CodeA1, CodeA2, CodeA3], SuzCodeArchive.Load(Scope, "order-1", GtinA, Archive).Order());
        Assert.Equal([CodeA1, CodeA2, CodeA3, CodeB1, CodeB2], order.LoadArchivedCodes(Scope, Archive).Order());
        // Another station (OMS) or another order of the same GTIN has none of these codes.
        Assert.Empty(order.LoadArchivedCodes(Scope + "-other", Archive));
        Assert.Empty(SuzCodeArchive.Load(Scope, "order-2", GtinA, Archive));
    }

    [Fact]
    public void A_block_downloaded_again_keeps_its_codes_once()
    {
        // The whole-order download asks SUZ again for the blocks already issued; their codes are
        // saved a second time, and a code repeated within a block is kept once too.
        SuzCodeArchive.Save(Scope, "order-1", GtinA, Block("block-1", CodeA1, CodeA2), Archive);
        SuzCodeArchive.Save(Scope, "order-1", GtinA, Block("block-1", CodeA1, CodeA2, CodeA2), Archive);

        Assert.Equal([CodeA1, CodeA2], SuzCodeArchive.Load(Scope, "order-1", GtinA, Archive).Order());
    }

    [Fact]
    public void Parts_of_a_split_order_are_taken_as_one_order_only_when_all_of_them_are_there()
    {
        var submission = new SuzSubmission(Guid.NewGuid().ToString(), new DateTime(2026, 3, 1, 10, 0, 0), 2, 5);
        var first = Guid.NewGuid().ToString();
        var second = Guid.NewGuid().ToString();
        SuzOrderGroups.Save(Scope, first, new SuzOrderPart(submission, 1, new() { [GtinA] = "Кроссовки" }));
        SuzOrderGroups.Save(Scope, second, new SuzOrderPart(submission, 2, new() { [GtinB] = "Кеды" }));
        SuzCodeArchive.Save(Scope, first, GtinA, Block("block-1", CodeA1, CodeA2, CodeA3), Archive);
        SuzCodeArchive.Save(Scope, second, GtinB, Block("block-2", CodeB1, CodeB2), Archive);

        var parts = SuzOrderGroups.Load(Scope);
        var listed = new[] { Order(first, GtinA), Order(second, GtinB) };
        foreach (var order in listed) order.LocalPart = parts[order.OrderId!];
        var merged = new OrderInfo
        {
            OrderId = submission.Id,
            Parts = [.. listed.OrderBy(order => order.LocalPart!.Number)],
            Buffers = [.. listed.SelectMany(order => order.Buffers!)]
        };
        var missingPart = new OrderInfo { OrderId = submission.Id, Parts = [listed[0]] };

        Assert.Equal(new[] { first, second }.Order(), parts.Keys.Order());
        Assert.All(parts.Values, part => Assert.Equal(submission, part.Submission));
        Assert.Equal("Кеды", parts[second].ProductNames![GtinB]);
        Assert.Equal([first, second], merged.PhysicalOrders.Select(order => order.OrderId));
        Assert.Equal([(first, GtinA), (second, GtinB)], merged.Positions.Select(p => (p.Order.OrderId, p.Buffer.Gtin)));
        Assert.Equal(5, merged.ExpectedCodes);
        Assert.Equal([CodeA1, CodeA2, CodeA3, CodeB1, CodeB2], merged.LoadArchivedCodes(Scope, Archive).Order());
        Assert.True(merged.HasCompleteCodes(5));
        Assert.False(merged.HasCompleteCodes(3));
        // With a part not listed the order stays incomplete, whatever the count of codes.
        Assert.False(missingPart.HasCompleteCodes(5));
    }

    [Fact]
    public void Codes_exported_for_the_collector_read_back_one_a_line_as_they_were()
    {
        var path = Path.Combine(_folder, "codes.csv");

        SuzCodeArchive.ExportCsv(path, [CodeB1, CodeA1, "", CodeB1, "  ", CodeA2]);

        var bytes = File.ReadAllBytes(path);
        Assert.NotEqual(0xEF, bytes[0]);
        Assert.Equal([CodeB1, CodeA1, CodeA2], File.ReadAllLines(path, Encoding.UTF8));
    }

    [Fact]
    public void A_production_order_s_codes_lead_to_the_wizard_s_introduction_of_goods_made_in_Russia()
    {
        // The order's method as the window finds it from its codes, checked against the emission
        // type True API gives each code; the follow-up names the document wizard's operation.
        var method = SuzFollowUp.ResolveMethod(OrderInfo.NormalizeReleaseMethod("LOCAL"), ["LOCAL", "LOCAL"]);

        Assert.Equal(Api.LkWriteOff, SuzReference.FollowUpDocument(method));
    }
}
