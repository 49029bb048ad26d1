using System.Text.Json.Nodes;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The ATK document of the workspace's first operation (a new aggregate of the top-level codes)
/// built and its code tree checked (AtkDocument.Build, AtkChecks.Validate). The statuses,
/// emission, package types and messages the checks compare with are the hidden table's: the facts
/// take them from it as cises/info would give them, and the messages are looked for by value.
/// </summary>
public class AtkDocumentTests
{
    const string Operation = "ВЫВОД_ИЗ_ОБОРОТА";
    const string Inn = "7707083893", Other = "7736207543";
    const string Box = "00046012345000000017", Unit1 = "0104601234567893215Abc1", Unit2 = "0104601234567893215Abc2", Unit3 = "0104601234567893215Abc3";
    static readonly string Group = ProductGroup.Shoes;

    static AtkCode Fact(string code, string package, string parent = "", string owner = Inn, params string[] children) =>
        new(code, Group, owner, j.daltedor.pky(), "", j.daltedor.ptz(), package, "6403990000", parent, [.. children], "");

    static Dictionary<string, AtkCode> Tree(string unit2Owner = Inn) => new[]
    {
        Fact(Box, j.daltedor.ppb(), children: [Unit1, Unit2]),
        Fact(Unit1, j.daltedor.pwb(), Box),
        Fact(Unit2, j.daltedor.pwb(), Box, unit2Owner),
        Fact(Unit3, j.daltedor.pwb()),
    }.ToDictionary(fact => fact.Code);

    [Fact]
    public void A_box_with_its_units_and_a_loose_unit_pass_and_the_document_lists_the_top_level_codes()
    {
        List<string> roots = [Box, Unit3];

        Assert.Empty(AtkChecks.Validate(Operation, Inn, Group, roots, Tree()));
        var document = JsonNode.Parse(AtkDocument.Build(Operation, Inn, roots));

        var expected = new JsonObject { ["participant_inn"] = Inn, ["cis_list"] = new JsonArray(Box, Unit3) };
        Assert.True(JsonNode.DeepEquals(expected, document), document!.ToJsonString());
    }

    [Fact]
    public void A_unit_of_another_owner_inside_the_box_is_reported()
    {
        var errors = AtkChecks.Validate(Operation, Inn, Group, [Box, Unit3], Tree(unit2Owner: Other));

        Assert.Equal([Unit2 + j.daltedor.plz() + j.daltedor.qid()], errors);
    }
}
