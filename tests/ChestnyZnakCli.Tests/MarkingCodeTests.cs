/*
 * Exercises MarkingCodeStructure on two kinds of code. One is a GS1 code made of an identification
 * part, (01) GTIN plus (21) serial, followed by a tail of GS-separated (91) and (92) fields. The
 * other is a tobacco pack code with no AI prefixes. Splitting, bracketed input and lost separators
 * are checked, along with the lookup form sent to True API, which depends on the product group.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>Splitting and reading marking codes as the windows and True API lookups do.</summary>
public class MarkingCodeTests
{
    private const string Id = "0104650117240408215ZtK'qCJ8!Wza";
    private const string Tail = "\u001d91EE10\u001d92AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8g";

    [Fact]
    public void Gs1CodeSplitsIntoIdentificationAndTailAndParses()
    {
        var parts = MarkingCodeStructure.Split(Id + Tail);
        var (id, tail) = parts;
        Assert.Equal(Id, id);
        Assert.Equal(Tail, tail);
        Assert.Equal("(01)04650117240408(21)5ZtK'qCJ8!Wza", parts.Gs1Display);
        // With no group given, the lookup form is the identification part alone.
        Assert.Equal(Id, MarkingCodeStructure.ForTrueApi(Id + Tail, null));

        var parsed = MarkingCodeStructure.Parse(Id + Tail);
        Assert.True(parsed.IsValid);
        Assert.Equal("04650117240408", parsed.Gtin);
        Assert.Equal("5ZtK'qCJ8!Wza", parsed.Serial);
    }

    [Fact]
    public void BracketedFormBecomesTheElementStringWithSeparators()
    {
        var bracketed = "(01)04650117240408(21)5ZtK'qCJ8!Wza(91)EE10(92)AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8g";

        // Bracketed input becomes the same element string: the brackets are removed and a GS is
        // put before each field after the serial.
        var (id, tail) = MarkingCodeStructure.Split(bracketed);

        Assert.Equal(Id, id);
        Assert.Equal(Tail, tail);
    }

    [Fact]
    public void CodeThatLostItsSeparatorsIsNotValidButKeepsItsGtin()
    {
        var parsed = MarkingCodeStructure.Parse(Id + Tail.Replace("\u001d", ""));

        Assert.False(parsed.IsValid);
        // The GTIN is still read because (01) is fixed at 14 digits; only the boundary after the
        // serial is lost.
        Assert.Equal("04650117240408", parsed.Gtin);
        Assert.Contains("GS", parsed.Error);
    }

    [Fact]
    public void IdentificationWithoutCryptoTailIsNotAFullCode()
    {
        Assert.False(MarkingCodeStructure.Parse(Id).IsValid);
        Assert.True(MarkingCodeStructure.IsGs1IdentificationCode(Id));
    }

    [Fact]
    public void TobaccoPackCodeIsCutToItsIdentificationOnlyForTobaccoOrUnknownGroup()
    {
        var pack = "04606203099399x-UJ*UzABm8wAYa";
        // With a null group, the pack code's form alone yields Gr.Cigarettes.
        var tobacco = MarkingCodeStructure.LookupFormatGroup(pack, null);

        Assert.Equal(Gr.Cigarettes, tobacco);
        // Cut to its first 21 characters: the 14-digit GTIN and 7 more.
        Assert.Equal("04606203099399x-UJ*Uz", MarkingCodeStructure.ForTrueApi(pack, tobacco));
        Assert.True(MarkingCodeStructure.IsTobaccoIdentificationCode(MarkingCodeStructure.ForTrueApi(pack, null), tobacco));
        Assert.False(MarkingCodeStructure.IsNonGs1Tobacco(pack, "shoes"));
        // Under a non-tobacco group the same string is neither a tobacco code nor a valid GS1
        // code.
        Assert.False(MarkingCodeStructure.Parse(pack, "shoes").IsValid);
    }

    [Fact]
    public void TobaccoPackCodeOfTheRegistrysTobaccoGroupIsValidAndAskedByItsIdentification()
    {
        // cises/info names the group "tobacco"; the row keeps it as its registry group.
        var row = new CisResult { Cis = "04606203099399x-UJ*UzABm8wAYa", RegistryGroup = "tobacco" };

        Assert.True(MarkingCodeStructure.Parse(row.Cis, row.RegistryGroup).IsValid);
        Assert.Equal("04606203099399x-UJ*Uz", row.IdentificationCode);
    }
}
