using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>The OKPD2 choices for a TN VED code, from the tables shipped in the program.</summary>
public class CatalogOkpdTests
{
    [Fact]
    public void A_tn_ved_code_gets_the_okpd2_codes_of_its_heading_with_their_names()
    {
        var (options, hint, restrict) = CatalogOkpd.For("4011100003", "", [], false, false);

        var option = Assert.Single(options);
        Assert.Equal("22.11.11.000" + Literals.CodeNameSeparator() + "Шины и покрышки пневматические для легковых автомобилей новые", option);
        Assert.Equal("22.11.11.000", CatalogOkpd.Code(option));
        Assert.Equal(Literals.FamilyHint(), hint);
        Assert.True(restrict);
    }
}
