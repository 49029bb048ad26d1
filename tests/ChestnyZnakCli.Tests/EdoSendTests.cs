using System.Net;
using System.Text;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The UPD wizard's send beneath its form (the form and BuildXml live in the WPF control, which
/// does not load here): the route check, the operator's refusal of a marketplace UPD's form, and
/// the buyer's route found in the history of UPDs sent. The archive lives in a data folder of the
/// test's own.
/// </summary>
public sealed class EdoSendTests : DataFolderTest
{
    private const string SellerInn = "7707083893";
    private const string BuyerInn = "7701234567";
    private const string BuyerRoute = "2AJ0123456789ABCDEFGHIJKLMNOPQ";
    private const string SellerRoute = "2AF-7707083893";


    /// <summary>A UPD as the wizard's BuildXml lays it out: the file id, the parties and one code.</summary>
    private static byte[] Upd(string buyerInn, string buyerRoute)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var xml = $"""
            <?xml version="1.0" encoding="windows-1251"?>
            <Файл ИдФайл="ON_NSCHFDOPPR_{buyerRoute}_{SellerRoute}_20260115_0123456789abcdef0123456789abcdef" ВерсФорм="5.05">
              <Документ КНД="1115131" Функция="СЧФДОП">
                <СчФактДоп НомерСчФ="15" ДатаСчФ="15.01.2026">
                  <СвПрПер><ИдСв><СвЮЛУч НаимОрг="ООО Продавец" ИННЮЛ="{SellerInn}" КПП="770701001" /></ИдСв></СвПрПер>
                  <СвПокуп><ИдСв><СвЮЛУч НаимОрг="ООО Покупатель" ИННЮЛ="{buyerInn}" КПП="770101001" /></ИдСв></СвПокуп>
                </СчФактДоп>
                <ТаблСчФакт><СвТов НомСтр="1" НазТов="Куртка"><ИнфПолФХЖ2 Идентиф="1"><Текст><Значен>0104600000000017215aaaaaaaaaaaaa</Значен></Текст></ИнфПолФХЖ2></СвТов></ТаблСчФакт>
              </Документ>
            </Файл>
            """;
        return Encoding.GetEncoding(1251).GetBytes(xml);
    }

    [Fact]
    public void A_route_the_format_check_rejects_does_not_go_into_a_upd()
    {
        // The operators' ids pass: the check BuildXml, the directory and the history apply.
        Assert.Null(BuyerEdoRoute.ManualFormatError(BuyerRoute));
        Assert.Null(BuyerEdoRoute.ManualFormatError(SellerRoute));
        Assert.Null(BuyerEdoRoute.ManualFormatError("2AL-c7b4e0a1-3f2d-4e5b-9a6c-1d2e3f4a5b6c-00001"));
        Assert.Equal("ДИАДОК", BuyerEdoRoute.OperatorLabel(BuyerRoute));

        Assert.Contains("пробел", BuyerEdoRoute.ManualFormatError("2AJ 0123456789"));
        Assert.Contains("недопустимые символы", BuyerEdoRoute.ManualFormatError("123@diadoc"));
        // A Diadoc id shorter than its 30 characters.
        Assert.NotNull(BuyerEdoRoute.ManualFormatError("2AJ0123456789"));
        Assert.NotNull(BuyerEdoRoute.ManualFormatError(""));
    }

    [Fact]
    public async Task The_operators_refusal_of_the_files_form_frees_the_marketplace_upd_to_be_sent_again()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json(
            """{"Errors":[{"document.errorDescription":"Кодировка имени файла не соответствует формату"}]}""",
            HttpStatusCode.BadRequest));
        var client = TrueApiStandIn.Client(handler);
        var receipts = Path.Combine(DataHome, "receipts");
        const string source = SellerInn + ":" + BuyerInn + ":15.01.2026:WB-15";
        const string fileName = "ON_NSCHFDOPPR_" + BuyerRoute + "_" + SellerRoute + "_20260115_0123456789abcdef0123456789abcdef.xml";

        // The wizard reserves the report, then uploads it.
        var attempt = MarketplaceSubmissionGuard.Reserve(source, fileName, receipts);
        var refusal = await Assert.ThrowsAsync<ApiException>(() =>
            client.UploadEdoXmlAsync("ON_NSCHFDOPPRMARK", Upd(BuyerInn, BuyerRoute), fileName, "U0lHTkFUVVJF"));

        // The upload went to the operator with its type and signature.
        var request = Assert.Single(handler.Requests);
        Assert.Equal("https://edo-gismt.crpt.tech/api/v1/outgoing-documents", request.Uri.AbsoluteUri);
        Assert.Contains("ON_NSCHFDOPPRMARK", request.Body);
        Assert.Contains("U0lHTkFUVVJF", request.Body);
        // The client's error keeps the operator's answer, which the wizard reads as a refusal of
        // the form (from its first '{'); another refusal is not one.
        Assert.True(EdoUploadRejectedException.IsSchemaRejection(refusal.Message[refusal.Message.IndexOf('{')..]));
        Assert.False(EdoUploadRejectedException.IsSchemaRejection("""{"Errors":[{"document.errorDescription":"Нет доступа"}]}"""));

        // While the attempt stands, the same report cannot be reserved; marked as refused, it can.
        Assert.Throws<InvalidOperationException>(() => MarketplaceSubmissionGuard.Reserve(source, fileName, receipts));
        MarketplaceSubmissionGuard.RejectSchema(attempt, refusal.Message);
        var again = MarketplaceSubmissionGuard.Reserve(source, fileName, receipts);
        Assert.Equal(attempt, again);
        Assert.Contains(Directory.GetFiles(receipts), path => File.ReadAllText(path).Contains("Отказ стандарта ЭДО:", StringComparison.Ordinal));
    }

    [Fact]
    public async Task The_buyers_route_is_found_in_the_upds_the_program_sent_under_the_connection()
    {
        const string otherBuyer = "7709876543";
        const string otherRoute = "2AI-7709876543";
        var uploads = 0;
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json($$"""{"id":"doc-{{++uploads}}"}"""));
        var client = TrueApiStandIn.Client(handler);
        await client.UploadEdoXmlAsync("ON_NSCHFDOPPRMARK", Upd(BuyerInn, BuyerRoute), "first.xml", "U0lHTkFUVVJF");
        await client.UploadEdoXmlAsync("ON_NSCHFDOPPRMARK", Upd(otherBuyer, otherRoute), "second.xml", "U0lHTkFUVVJF");

        var found = new List<string?>();
        await EdoActions.LoadSentRouteAsync(client, BuyerInn, BuyerInn, found.Add);
        await EdoActions.LoadSentRouteAsync(client, otherBuyer, otherBuyer, found.Add);
        await EdoActions.LoadSentRouteAsync(client, "7700000002", "7700000002", found.Add);

        Assert.Equal([BuyerRoute, otherRoute, null], found);
    }
}
