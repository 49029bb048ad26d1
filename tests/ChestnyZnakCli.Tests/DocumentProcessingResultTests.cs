/*
 * Tests how DocumentProcessingResult.Parse reads a True API status answer, given as an array or a
 * single object, into a status, success/failed/final flags, a joined error text and a user
 * description. Explain turns an error text into the explanation the description carries.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The receipt of a sent document as the wizard reads it from True API's status answer: the
/// status, the error texts, and the explanation the user is shown.
/// </summary>
public class DocumentProcessingResultTests
{
    [Fact]
    public void An_accepted_document_is_final_and_successful_with_no_error()
    {
        // The answer comes as an array with a lower-case status, and a null message adds no error,
        // so Error stays empty.
        var result = DocumentProcessingResult.Parse("""[{"status":"checked_ok","message":null}]""");

        Assert.Equal(ДокументСтатусы.Выполнен, result.Status);
        Assert.True(result.Success);
        Assert.False(result.Failed);
        Assert.True(result.Final);
        Assert.Equal("", result.Error);
        Assert.Equal("Документ принят к учету в ЧЗ.", result.Description);
    }

    [Fact]
    public void A_rejected_document_gathers_its_error_texts_once_and_explains_a_withdrawn_code()
    {
        // The same error text arrives twice; the expected Error holds it once and then the
        // message, joined by "; ".
        var result = DocumentProcessingResult.Parse("""
            {"status":"CHECKED_NOT_OK",
             "errors":["Код 0104600000000017215aaaaaaaaaaaaa выведен из оборота","Код 0104600000000017215aaaaaaaaaaaaa выведен из оборота"],
             "message":"Документ не прошёл проверку"}
            """);

        Assert.True(result.Failed);
        Assert.False(result.Success);
        Assert.True(result.Final);
        Assert.Equal("Код 0104600000000017215aaaaaaaaaaaaa выведен из оборота; Документ не прошёл проверку", result.Error);
        // A withdrawn-code error gets a fixed Russian cause, then ". Детали: " and the raw error
        // text.
        Assert.Equal("код уже выведен из оборота (введен в оборот, продан или испорчен); использовать его повторно нельзя"
            + ". Детали: Код 0104600000000017215aaaaaaaaaaaaa выведен из оборота; Документ не прошёл проверку",
            DocumentProcessingResult.Explain(result.Error));
        Assert.Equal("Отказ системы ЧЗ: " + DocumentProcessingResult.Explain(result.Error), result.Description);
    }

    [Fact]
    public void A_processing_error_flattens_an_error_object_and_a_stored_json_error_reads_as_text()
    {
        // An error object is flattened into "key: value" pairs joined by "; ".
        var result = DocumentProcessingResult.Parse("""{"status":"PROCESSING_ERROR","error":{"code":"500","text":"Внутренняя ошибка"}}""");

        Assert.Equal(ДокументСтатусы.ОшибкаОбработки, result.Status);
        Assert.True(result.Failed);
        Assert.Equal("code: 500; text: Внутренняя ошибка", result.Error);
        // The archive keeps an error as the service sent it; its explanation reads the JSON as text.
        Assert.Equal(". Детали: code: 500; text: Внутренняя ошибка",
            DocumentProcessingResult.Explain("""{"code":"500","text":"Внутренняя ошибка"}"""));
        // Whitespace-only error text yields the "no details" phrase instead of an empty "Детали"
        // part.
        Assert.Equal("подробности не сообщены системой", DocumentProcessingResult.Explain("  "));
    }
}
