/*
 * Collects the processing status names of True API documents under Russian names, covering
 * accepted, refused, rejected, declined, failed, cancelled and unparsed outcomes.
 */
namespace ChestnyZnakCli;

/// <summary>Document processing statuses of True API, upper-case as DocumentProcessingResult reads them.</summary>
public static class ДокументСтатусы
{
    public const string Выполнен = "CHECKED_OK";
    public const string Отказано = "CHECKED_NOT_OK";
    public const string Отклонен = "REJECTED";
    public const string ОтказаноИсключительно = "DECLINED";
    public const string ОшибкаОбработки = "PROCESSING_ERROR";
    public const string Ошибка = "TECHNICAL_ERROR";
    public const string Отменен = "CANCELLED";
    public const string ОшибкаРазбора = "PARSE_ERROR";
    public const string Пусто = "";
}
