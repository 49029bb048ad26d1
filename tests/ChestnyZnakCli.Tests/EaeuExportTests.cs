namespace ChestnyZnakCli.Tests;

/// <summary>
/// The EAEU export declaration built from checked codes (EaeuExport.Build) and the prices the
/// pricing window works out (EaeuPricing). The group, country, package type, status, the
/// receiver's pattern, the messages and the declaration's keys are the hidden table's: the tests
/// take them from it as the program does and look for the values, not the keys.
/// </summary>
public class EaeuExportTests
{
    const string Sender = "7707083893";
    const string First = "0104601234567893215Abc1", Second = "0104601234567893215Abc2";
    static readonly string Group = j.daltedor.rel(), Country = j.daltedor.tcf();

    // The receiver's identifier is checked against the table's pattern, whose placeholder matches
    // itself.
    static EaeuExport.Header Header() =>
        new(Group, Sender, j.daltedor.tck(), "ТОО «Получатель»", Country, "", "ТН-17", DateTime.Today, DateTime.Today);

    static CisInfoDetail Unit(string code, string? parent = null) => new()
    {
        Cis = code, Gtin = code.Substring(2, 14), ProductGroup = Group, OwnerInn = Sender,
        GeneralPackageType = j.daltedor.pwb(), Status = j.daltedor.pkz(), Parent = parent,
    };

    [Fact]
    public void Declaration_names_the_parties_and_the_country_and_lists_every_unit_by_its_identification_code()
    {
        var verified = new Dictionary<string, CisInfoDetail> { [First] = Unit(First), [Second] = Unit(Second) };

        var root = EaeuExport.Build(Header(), [new(First + "\u001d93dGVz"), new(Second)], verified, DateTime.Today);

        foreach (var value in new[] { Sender, j.daltedor.tck(), Country, "ТН-17", "ТОО «Получатель»" })
            Assert.Contains(value, root.Values);
        var items = Assert.IsType<List<Dictionary<string, object>>>(Assert.Single(root.Values, value => value is List<Dictionary<string, object>>));
        Assert.Equal([First, Second], items.Select(item => Assert.Single(item.Values)));
    }

    [Fact]
    public void A_unit_inside_a_package_is_not_declared_on_its_own()
    {
        var verified = new Dictionary<string, CisInfoDetail> { [First] = Unit(First, parent: "00046012345000000017") };

        var error = Assert.Throws<InvalidOperationException>(() => EaeuExport.Build(Header(), [new(First)], verified, DateTime.Today));

        Assert.Equal(First + j.daltedor.plz() + j.daltedor.tcz(), error.Message);
    }

    [Fact]
    public void Pricing_merges_the_units_of_a_product_keeps_each_box_apart_and_rounds_the_vat_to_kopecks()
    {
        const string gtin = "04601234567893";
        var rows = EaeuPricing.CreateDraft([
            new(gtin, First, PackageTypes.Item, "", "", "", "Кеды"),
            new(gtin, Second, PackageTypes.Item, "", "", "", "Кеды"),
            new(gtin, "00046012345000000017", PackageTypes.BoxFull, "", "", "", "Кеды"),
            new(gtin, "00046012345000000024", PackageTypes.Pallet, "", "", "", "Кеды"),
        ]);

        Assert.Equal([[0, 1], [2], [3]], rows.Select(row => row.Indices));
        Assert.Equal(2, rows[0].Count);
        var net = EaeuPricing.ReadRubles("1 005,50");
        Assert.Equal(1005.50m, net);
        Assert.Equal(201.10m, EaeuPricing.TaxOnNet(net, "20%"));
        Assert.Equal(50.28m, EaeuPricing.TaxOnNet(net, "5%"));
        Assert.Equal(0m, EaeuPricing.TaxOnNet(net, "Без НДС"));
        Assert.Equal("1206,60", EaeuPricing.Rubles("120660"));
        var error = Assert.Throws<InvalidOperationException>(() => EaeuPricing.TaxOnNet(net, "18%"));
        Assert.Equal("Выберите базовую ставку", error.Message);
    }
}
