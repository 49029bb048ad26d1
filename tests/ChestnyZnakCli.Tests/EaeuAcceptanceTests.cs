/*
 * Builds an incoming EAEU identification card with two units, opens an acceptance over it, scans
 * codes and checks the acceptance body that Build returns. Open creates a fresh acceptance for
 * each test, so scan state is not shared. Scan must come before Build, because Build reports which
 * card codes were scanned and refuses when a scanned code is not on the card.
 */
using System.Text.Json.Nodes;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The acceptance (EAEU_APPROVE_GOODS) built from an incoming EAEU card: the card read, its
/// positions checked off by scan and the document built as the receipt page sends it. The group
/// is the hidden table's, taken from it as the program does.
/// </summary>
public class EaeuAcceptanceTests
{
    const string Buyer = "7707083893";
    /// <summary>
    /// Codes as scanned, with their application identifiers in parentheses.
    /// </summary>
    const string First = "(01)94600000000006(21)ABC123", Second = "(01)94600000000006(21)ABC124";
    /// <summary>
    /// The same codes with the parentheses removed, which is how the built body names them.
    /// </summary>
    const string FirstId = "019460000000000621ABC123", SecondId = "019460000000000621ABC124";
    static readonly string Group = j.daltedor.rel();

    /// <summary>
    /// The card is a one-element JSON array whose "content" holds the goods as a serialized JSON
    /// string. Only the first unit carries a permit document.
    /// </summary>
    static EaeuAcceptance Open()
    {
        var id = Guid.NewGuid().ToString();
        var content = new JsonObject
        {
            ["InnRus"] = Buyer, ["SellerPhone"] = "+7 727 000 00 00", ["SellerEmail"] = "seller@example.kz",
            ["ShipDate"] = "2026-01-15", ["DocName"] = "Накладная 15",
            ["goods"] = new JsonArray(
                new JsonObject
                {
                    ["goodsType"] = PpKind.Unit, ["goodsCode"] = First, ["tnved"] = "6403990000",
                    ["permissionDocument"] = new JsonArray(new JsonObject
                    {
                        ["documentType"] = EaeuPermitType.Preliminary, ["documentNumber"] = "ЕАЭС N RU Д-KZ.РА01.В.12345/24", ["documentDate"] = "01.02.2024",
                    }),
                },
                new JsonObject { ["goodsType"] = PpKind.Unit, ["goodsCode"] = Second, ["tnved"] = "6403990000" }),
        };
        var card = new JsonArray(new JsonObject
        {
            ["documentId"] = id, ["introduceType"] = TrueApiDocument.LpIntroduceGoodsCsv,
            ["documentStatus"] = EaeuStatus.Accepted, ["content"] = content.ToJsonString(),
        });
        var document = new TrueApiDocument { Number = id, Type = TrueApiDocument.LpIntroduceGoodsCsv };
        // The two codes passed here are the ones the acceptance expects to find on the card.
        return new EaeuAcceptance(document, card.ToJsonString(), Group, Buyer, [First, Second]);
    }

    [Fact]
    public void Partial_acceptance_sends_the_scanned_unit_with_its_details_and_the_other_as_not_scanned()
    {
        var acceptance = Open();

        // The scan carries a group separator and a further element after the code, yet still
        // matches the first unit.
        Assert.Equal("УВЕДОМЛЕНИЕ: ЕДИНИЦА", acceptance.Scan(First + "\u001d93dGVz"));
        // The padded number " ПР-7 " is expected back trimmed. Partial acceptance lets an
        // unscanned unit stay in the body.
        var body = acceptance.Build(" ПР-7 ", DateTime.Today, DateTime.Today, withoutScan: false, partial: true);

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // The card's SellerPhone becomes sellerPhone and InnRus becomes sellerINN. The permit date
        // "01.02.2024" turns into "2024-02-01". The unscanned unit keeps only its code and
        // scanned=false, without tnved.
        var expected = new JsonObject
        {
            ["documentId"] = acceptance.DocumentId, ["sellerPhone"] = "+7 727 000 00 00", ["sellerINN"] = Buyer,
            ["SellerEmail"] = "seller@example.kz", ["ShipDate"] = "2026-01-15", ["DocName"] = "Накладная 15",
            ["introduceDocNumber"] = "ПР-7", ["introduceDocDate"] = today, ["buyerAcceptanceDate"] = today,
            ["introduceDocType"] = EaeuDocumentMode.AcceptDisposalType, ["introduceReceptionType"] = EaeuDocumentMode.NewReception,
            ["goods"] = new JsonArray(
                new JsonObject
                {
                    ["code"] = FirstId, ["scanned"] = true, ["tnved"] = "6403990000",
                    ["permissionDocument"] = new JsonArray(new JsonObject
                    {
                        ["documentType"] = EaeuPermitType.Preliminary, ["documentNumber"] = "ЕАЭС N RU Д-KZ.РА01.В.12345/24", ["documentDate"] = "2024-02-01",
                    }),
                },
                new JsonObject { ["code"] = SecondId, ["scanned"] = false }),
        };
        // The body is printed on failure so a mismatch can be read.
        Assert.True(JsonNode.DeepEquals(expected, body), body.ToJsonString());
    }

    [Fact]
    public void A_scanned_code_missing_from_the_card_stops_the_acceptance()
    {
        var acceptance = Open();
        acceptance.Scan(First);

        // A code that is not on the card is reported at scan time and not dropped.
        Assert.Equal("КОД ОТСУТСТВУЕТ В КАРТОЧКЕ", acceptance.Scan("(01)94600000000006(21)XYZ999"));
        // Even with partial set, one foreign scanned code makes Build throw instead of producing a
        // body.
        var error = Assert.Throws<InvalidOperationException>(() => acceptance.Build("ПР-7", DateTime.Today, DateTime.Today, false, true));
        Assert.Equal("Удалите коды, отсутствующие в карточке идентификации, перед отправкой.", error.Message);
    }
}
