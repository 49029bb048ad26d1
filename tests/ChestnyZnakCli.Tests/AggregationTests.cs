/*
 * Tests aggregation below its window: the planner splits scanned units into SSCC boxes or group
 * packs of a set capacity, the document builder turns the plan into JSON batches, and the checks
 * judge units and packs by cises/info answers. Helpers build scanned codes, their True API form, a
 * box-code generator and clean answers that a test spoils one field at a time.
 */
using System.Text.Json;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// Aggregation beneath its window: the planner puts scanned units into boxes (SSCC) or group packs,
/// the document builder writes the aggregation document, and the checks judge the plan by the
/// cises/info answers for its codes.
/// </summary>
public class AggregationTests
{
    private const string Inn = "7707083893";
    private const string Group = "lp";
    private const string Prefix = "2900001";
    private const string Milk = "04600000000017";
    private const string Kefir = "04600000000024";
    private const string Crate = "04600000000031";

    private static string Code(string gtin, string serial) => "01" + gtin + "21" + serial + "\u001d93Ab1+";

    /// <summary>
    /// The code's True API form; the answers' Cis and the document's unit lists are compared with
    /// it.
    /// </summary>
    private static string Id(string code) => MarkingCodeStructure.ForTrueApi(code, null);

    private static List<AggregateUnit> Units(params string[] codes) =>
        codes.Select(code => new AggregateUnit(code, MarkingCodeStructure.Parse(code).Gtin)).ToList();

    /// <summary>
    /// Each call gives a new generator whose captured serial starts at 1 and rises by one per box,
    /// so one plan's boxes get serials 1, 2 and 3 in the order the planner asks.
    /// </summary>
    private static Func<string> Boxes()
    {
        long serial = 1;
        return () => Sscc.ToKitu(Sscc.Build(Sscc.BoxExtensionDigit, Prefix, serial++));
    }

    /// <summary>
    /// A clean answer: requested and returned cis equal, status applied, owner Inn, group lp; a
    /// test overrides status or owner to fail one check.
    /// </summary>
    private static CisInfoEntry Info(string code, string status = ApiDictionaries.StatusApplied, string owner = Inn) => new()
    {
        CisInfo = new CisInfoDetail
        {
            RequestedCis = Id(code), Cis = Id(code), Gtin = MarkingCodeStructure.Parse(code).Gtin,
            Status = status, OwnerInn = owner, ProductGroup = Group,
        },
    };

    [Fact]
    public void Boxes_are_planned_per_gtin_written_into_the_document_and_pass_the_checks()
    {
        string[] codes = [Code(Milk, "m1"), Code(Milk, "m2"), Code(Milk, "m3"), Code(Kefir, "k1"), Code(Kefir, "k2")];

        // Capacity 2: three milk codes give a full box and a partial one, and two kefir codes give
        // a full box, hence one partial-aggregate warning and no leftover.
        var plan = AggregationPlanner.Plan(Units(codes), AggregateKind.Box, 2, Boxes(), null);
        var batch = Assert.Single(AggregationDocument.Build(Inn, plan.Aggregates, Id));
        var check = AggregationChecks.Evaluate(AggregateKind.Box, plan.Aggregates.SelectMany(a => a.Units).Select(u => Info(u)).ToList(), null, Inn, Group);

        Assert.Equal(
            [("00029000010000000017", Milk, 2, false), ("00029000010000000024", Milk, 1, true), ("00029000010000000031", Kefir, 2, false)],
            plan.Aggregates.Select(a => (a.Code, a.Gtin, a.Units.Count, a.Partial)));
        Assert.Empty(plan.Leftover);
        Assert.Equal(["Неполных агрегатов ТУ: 1 (полный объём 2)."], plan.Warnings);
        Assert.Equal([0, 1, 2], batch.AggregateIndexes);
        var document = JsonDocument.Parse(batch.Json).RootElement;
        Assert.Equal(Inn, document.GetProperty("sntin").GetString());
        var first = document.GetProperty("aggregationUnitsList")[0];
        Assert.Equal("00029000010000000017", first.GetProperty("unitSerialNumber").GetString());
        Assert.Equal("204", first.GetProperty("usesCode").GetString());
        Assert.Equal([Id(codes[0]), Id(codes[1])], first.GetProperty("aggregationUnits").EnumerateArray().Select(u => u.GetString()));
        Assert.True(check.CanSend);
        Assert.Empty(check.Warnings);
    }

    [Fact]
    public void Units_unknown_foreign_or_not_applied_stop_the_document()
    {
        string[] codes = [Code(Milk, "m1"), Code(Milk, "m2"), Code(Milk, "m3"), Code(Milk, "m4")];
        var plan = AggregationPlanner.Plan(Units(codes), AggregateKind.Box, 2, Boxes(), null);
        // One answer per planned code, each failing a different check; the fourth carries only
        // RequestedCis and an error message, so it counts as not found with that message quoted.
        List<CisInfoEntry> answers =
        [
            Info(codes[0]),
            Info(codes[1], owner: "7700000000"),
            Info(codes[2], status: ApiDictionaries.StatusEmitted),
            new() { CisInfo = new CisInfoDetail { RequestedCis = Id(codes[3]) }, ErrorMessage = "Код маркировки не найден" },
        ];

        var check = AggregationChecks.Evaluate(AggregateKind.Box, answers, null, Inn, Group);

        Assert.Equal(2, plan.Aggregates.Count);
        Assert.False(check.CanSend);
        Assert.Collection(check.Problems,
            p => Assert.Equal("Кодов товара не найдено в «Честном знаке» или не проверено: 1 (Код маркировки не найден).", p),
            p => Assert.Equal($"Кодов товара другого владельца (не ИНН {Inn}): 1.", p),
            p => Assert.StartsWith("Кодов товара без нанесения", p));
        Assert.Single(check.Warnings);
    }

    [Fact]
    public void Group_packs_take_scanned_pack_codes_and_a_filled_pack_is_refused()
    {
        string[] units = [Code(Milk, "m1"), Code(Milk, "m2"), Code(Milk, "m3"), Code(Milk, "m4"), Code(Milk, "m5")];
        string[] packs = [Code(Crate, "c1"), Code(Crate, "c2"), Code(Crate, "c3")];

        // Group packs take the scanned pack codes instead of a generator: five units at capacity 2
        // fill two packs, the fifth is left over and the third pack goes unused, which gives both
        // warnings.
        var plan = AggregationPlanner.Plan(Units(units), AggregateKind.GroupPack, 2, null, packs);
        var filled = Info(packs[1]);
        // A child inside packs[1] marks it as already filled, the only problem; packs[2] gets no
        // answer and the four units pass.
        filled.CisInfo!.Child = [Id(Code(Milk, "x9"))];
        var check = AggregationChecks.Evaluate(AggregateKind.GroupPack, units[..4].Select(u => Info(u)).ToList(),
            [Info(packs[0]), filled], Inn, Group);

        Assert.Equal([(packs[0], 2), (packs[1], 2)], plan.Aggregates.Select(a => (a.Code, a.Units.Count)));
        Assert.Equal([units[4]], plan.Leftover);
        Assert.Equal(["Не агрегированы: 1 ед. Полная ТГ не собралась.", "Коды ТГ избыточны: неиспользованы 1."], plan.Warnings);
        Assert.Equal(["Кодов упаковок, в которые уже вложены коды: 1."], check.Problems);
    }

    [Fact]
    public void A_unit_scanned_twice_is_planned_once()
    {
        var plan = AggregationPlanner.Plan(Units(Code(Milk, "m1"), Code(Milk, "m1"), Code(Milk, "m2")), AggregateKind.Box, 2, Boxes(), null);

        // The repeat is dropped before packing, so two distinct codes fill one box of two instead
        // of spilling into a second.
        var box = Assert.Single(plan.Aggregates);
        Assert.Equal([Code(Milk, "m1"), Code(Milk, "m2")], box.Units);
        Assert.Equal(["Пропущено повторов кодов: 1."], plan.Warnings);
    }
}
