/*
 * Maps text keys of the label print window to Russian strings and fills their placeholders. Get
 * looks up a key, and Format passes the found text to string.Format, so callers work with keys
 * rather than with the strings themselves.
 */
using System.Globalization;

namespace ChestnyZnakCli;

/// <summary>Texts of the label print window by key.</summary>
public static class Txt
{
    /// <summary>
    /// Keys are matched by ordinal comparison, so case and exact spelling count:
    /// "labelwindow.preview" is not found, and Get returns it unchanged. A text with placeholders
    /// needs that many arguments from Format. Texts shown in a message box break lines with \n.
    /// Some texts begin or end with a space or punctuation so they can be put next to other text.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Common.Error"] = "Ошибка",
        ["Common.Invalid"] = "Неверные данные",
        // Non-empty: an article set to it is not overwritten by a catalogue card.
        ["Common.NoValue"] = "—",
        ["Common.PdfFileFilter"] = "PDF-файлы (*.pdf)|*.pdf",
        ["Common.Reset"] = "Сброс",
        ["LabelWindow.AutofillTitle"] = "Пустые поля этикеток",
        ["LabelWindow.CatalogExtra"] = " и ещё {0}",
        ["LabelWindow.CatalogLoading"] = "Загружаются карточки Национального каталога: {0} GTIN…",
        ["LabelWindow.CatalogPreviousReplacement"] = "Карточки каталога не загружены, на этикетках остаются прежние данные: ",
        ["LabelWindow.CatalogResult"] = "Карточки каталога: найдено {0} из {1}.",
        ["LabelWindow.CatalogUnavailable"] = " Нет в каталоге: {0}{1}.",
        ["LabelWindow.CodesFound"] = "Кодов для печати: {0}",
        ["LabelWindow.DefaultPdfFileName"] = "Этикетки.pdf",
        ["LabelWindow.Designer"] = "Конструктор этикетки",
        ["LabelWindow.DuplicatePrintMessage"] = "{0} из {1} этикеток уже печатались.\n\nПовторная этикетка может физически отличаться от уже наклеенной. Продолжить?",
        ["LabelWindow.DuplicatePrintTitle"] = "Повторная печать",
        ["LabelWindow.DuplicatesRemoved"] = "Повторы кодов убраны: {0}.",
        ["LabelWindow.InvalidCount"] = "Количество этикеток должно быть от 1 до {0}.",
        ["LabelWindow.InvalidDimensions"] = "Укажите ширину и высоту этикетки в миллиметрах.",
        ["LabelWindow.InvalidPdfRange"] = "Проверьте номер первого кода и количество этикеток.",
        ["LabelWindow.InvalidStartCode"] = "Номер первого кода должен быть от 1 до {0}.",
        ["LabelWindow.LayoutApplied"] = "Макет применён.",
        ["LabelWindow.Marketplace"] = "Штрихкоды маркетплейса",
        ["LabelWindow.MissingMarginalValues"] = "Не у всех этикеток заполнены поля: ",
        ["LabelWindow.MissingMarginalValuesQuestion"] = ".\n\nПечатать с пустыми полями?",
        ["LabelWindow.NeedMarketplaceBarcodes"] = "На этикетке есть штрихкод маркетплейса, а у части выбранных кодов его нет. Загрузите штрихкоды маркетплейса и повторите печать.",
        ["LabelWindow.NoFullCodes"] = "Нет кодов для печати: этикетка печатается только для полного кода маркировки (с криптохвостом).",
        ["LabelWindow.PdfPage"] = "Сохраняется PDF: {0} из {1}",
        ["LabelWindow.PdfSaved"] = "PDF сохранён: {0} этикеток {1:0.#}×{2:0.#} мм.",
        ["LabelWindow.PdfSaveFailed"] = "PDF не сохранён",
        ["LabelWindow.Preview"] = "Предпросмотр",
        ["LabelWindow.PrintedCount"] = "Отправлено на печать: {0}.",
        ["LabelWindow.PrintFailed"] = "Печать не выполнена",
        ["LabelWindow.PrintFailedStatus"] = "Этикетки не напечатаны.",
        ["LabelWindow.Printing"] = "Печать",
        ["LabelWindow.PrintJob"] = "Этикетки {0} шт.",
        ["LabelWindow.ResetConfirm"] = "Вернуть стандартный макет этикетки? Текущие настройки будут заменены.",
        ["LabelWindow.SaveFailed"] = "Шаблон не сохранён",
        ["LabelWindow.SendedToPrinter"] = "Отправлено на печать {0} этикеток.",
        ["LabelWindow.TemplateGtinMismatch"] = "Шаблон «{0}» сохранён для GTIN {1}: выберите коды этого товара или другой шаблон.",
        ["LabelWindow.TemplateOpened"] = "Открыт шаблон «{0}».",
        ["LabelWindow.TemplateSaved"] = "Шаблон «{0}» сохранён.",
    };

    /// <summary>The text of the key; an unknown key is given back as it is.</summary>
    public static string Get(string key) => Texts.GetValueOrDefault(key, key);

    /// <summary>
    /// Fills the placeholders using the current culture, which decides number separators such as
    /// the decimal comma in {1:0.#}. For example, Format("LabelWindow.PdfSaved", 10, 58.0, 40.5)
    /// gives "PDF сохранён: 10 этикеток 58×40,5 мм." under a Russian culture. A placeholder index
    /// past the end of args throws FormatException. An unknown key is itself used as the format
    /// string.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
