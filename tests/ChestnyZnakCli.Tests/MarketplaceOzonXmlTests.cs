/*
 * Tests the Ozon FBO marketplace UPD. The windows-1251 XML built by Upd is parsed by
 * MarketplaceUpd.Parse, rewritten under a connected sender id by PrepareForSending or
 * PrepareSenderRouting, and parsed again to check the rewrite. The second test runs
 * MarketplaceSubmissionGuard's Reserve, Complete and repeated Reserve against a folder unique to
 * each test instance.
 */
using System.Text;
using System.Xml.Linq;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The Ozon FBO XML (УПД «МаркетПлейс 1.0»): read, prepared for sending under the connected
/// organisation's EDO id and read again, and the guard against sending one document twice.
/// </summary>
public class MarketplaceOzonXmlTests : IDisposable
{
    private const string SellerInn = "7707083893";
    private const string BuyerInn = "7704217370";
    /// <summary>
    /// FileSender and Recipient appear both in ИдФайл and in СвУчДокОбор, so a rewrite must change
    /// the sender in both places while keeping the recipient.
    /// </summary>
    private const string FileSender = "1234567890";
    private const string Recipient = "100000000001";
    /// <summary>
    /// After the leading "01", characters 2 to 15 of both codes are 04600000000015, the GTIN the
    /// parsed items are expected to report.
    /// </summary>
    private const string Code1 = "0104600000000015215aaaaaaaaaaaaa";
    private const string Code2 = "0104600000000015215bbbbbbbbbbbbb";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "marketplace-ozon-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The first test never writes to the folder, so it may not exist when Dispose runs.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static byte[] Upd(string fileType = "NSCHFDOPPROK")
    {
        // On .NET Core, GetEncoding(1251) throws unless the code-pages provider is registered
        // first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // fileType sits between "ON_" and the sender in ИдФайл; the default NSCHFDOPPROK is
        // replaced with SCHFDOPPROV to test the other accepted type.
        var xml = $"""
            <?xml version="1.0" encoding="windows-1251"?>
            <Файл ИдФайл="ON_{fileType}_{FileSender}_{Recipient}_20240305_000000000042" ВерсФорм="5.03" ВерсПрог="МаркетПлейс 1.0">
              <СвУчДокОбор ИдОтпр="{FileSender}" ИдПол="{Recipient}"/>
              <Документ КНД="1115131" Функция="СЧФДОП" ПоФактХЖ2="Документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)">
                <СвСчФакт>
                  <СвПрод><ИдСв><СвЮЛУч НаимОрг="Продавец" ИННЮЛ="{SellerInn}" КПП="773601001"/></ИдСв></СвПрод>
                  <СвПокуп><ИдСв><СвЮЛУч НаимОрг="Озон" ИННЮЛ="{BuyerInn}" КПП="997750001"/></ИдСв></СвПокуп>
                </СвСчФакт>
                <ОснПер НомерДок="ФБО-17" ДатаДок="05.03.2024"/>
                <ТаблСчФакт>
                  <СведТов НомСтр="1">
                    <ДаннТов НомСтр="1" НомТов="Кроссовки беговые" КолТов="2">
                      <Маркировка><ШтрихкодТов>{Code1}</ШтрихкодТов><ШтрихкодТов>{Code2}</ШтрихкодТов></Маркировка>
                    </ДаннТов>
                  </СведТов>
                </ТаблСчФакт>
                <ИнфПолФХЖ4 Идентиф="Директор" Значен="01" СтатусСост="01"><ФИОПодтв Фамилия="Петров" Имя="Пётр"/></ИнфПолФХЖ4>
              </Документ>
            </Файл>
            """;
        return Encoding.GetEncoding(1251).GetBytes(xml);
    }

    [Fact]
    public void Xml_is_read_prepared_for_a_direct_signer_and_read_again_with_the_connected_sender()
    {
        var upd = MarketplaceUpd.Parse(Upd());
        Assert.Equal((FileSender, Recipient), (upd.SenderId, upd.RecipientId));
        Assert.Equal((SellerInn, BuyerInn, "ФБО-17", "05.03.2024"), (upd.SellerInn, upd.BuyerInn, upd.Number, upd.Date));
        Assert.Equal([Code1, Code2], upd.Items.Select(x => x.Code));
        Assert.All(upd.Items, x => Assert.Equal("04600000000015", x.Gtin));

        // The connected organisation's EDO id replaces the file's sender; a signer without a power
        // of attorney signs in his own right.
        const string connectedSender = "200000000001";
        var signer = new SignerProfile("Иванов", "Иван", "Иванович", "Генеральный директор");
        // With delegated set to false, the signer signs in his own right, and no codes are passed
        // in the last list.
        var prepared = upd.PrepareForSending(SellerInn, connectedSender, signer, delegated: false, []);

        var sent = MarketplaceUpd.Parse(prepared.Bytes);
        Assert.Equal((connectedSender, Recipient), (sent.SenderId, sent.RecipientId));
        Assert.Equal(sent.FileId + ".xml", prepared.FileName);
        // This only checks the prefix; the exact tail is checked for the other file type below.
        Assert.StartsWith($"ON_NSCHFDOPPROK_{connectedSender}_{Recipient}_", sent.FileId);
        Assert.All(sent.Document.Descendants("СвУчДокОбор"), x => Assert.Equal(connectedSender, (string?)x.Attribute("ИдОтпр")));
        var confirmation = sent.Document.Descendants("ИнфПолФХЖ4").Single();
        Assert.Equal("01", (string?)confirmation.Attribute("СтатусСост"));
        // For a direct signer, the confirmation block holds ФИОПодтв with the signer's surname and
        // no ФИЛица element.
        Assert.Null(confirmation.Element("ФИЛица"));
        Assert.Equal("Иванов", (string?)confirmation.Element("ФИОПодтв")!.Attribute("Фамилия"));
        Assert.Equal([Code1, Code2], sent.Items.Select(x => x.Code));
        // The source document itself is left as it was read.
        Assert.Equal(FileSender, upd.SenderId);

        // A file of the other accepted type keeps its type and its tail under the new sender.
        var other = MarketplaceUpd.Parse(Upd("SCHFDOPPROV")).PrepareSenderRouting(SellerInn, connectedSender);
        // Only the sender changes: the type, recipient, date and 000000000042 tail of the original
        // ИдФайл are all kept.
        Assert.Equal($"ON_SCHFDOPPROV_{connectedSender}_{Recipient}_20240305_000000000042.xml", other.FileName);
        Assert.Equal(other.FileName, MarketplaceUpd.Parse(other.Bytes).FileId + ".xml");
    }

    [Fact]
    public void A_second_send_of_an_accepted_document_is_refused_when_the_user_declines_the_repeat()
    {
        var upd = MarketplaceUpd.Parse(Upd());
        var prepared = upd.PrepareForSending(SellerInn, "200000000001", new SignerProfile("Иванов", "Иван", "", ""), delegated: true, [Code2]);

        // Reserve writes a record into the folder and returns its path; the last assertion
        // compares that path with the folder's files.
        var receipt = MarketplaceSubmissionGuard.Reserve(upd.SubmissionKey, prepared.FileName, _folder);
        // Complete marks the record as accepted under the EDO id, which a later Reserve shows as
        // "Отправлено:edo-1".
        MarketplaceSubmissionGuard.Complete(receipt, "edo-1");

        string? shown = null;
        // The callback receives the existing record's text; returning false declines the repeat,
        // so Reserve throws OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => MarketplaceSubmissionGuard.Reserve(upd.SubmissionKey, prepared.FileName, _folder,
            previous => { shown = previous; return false; }));
        Assert.Contains("Отправлено:edo-1", shown);
        // The accepted send's record stays the one that blocks the key.
        Assert.Equal([receipt], Directory.GetFiles(_folder));
    }
}
