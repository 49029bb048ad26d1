namespace ChestnyZnakCli;

/// <summary>Правила полей редактора карточки.</summary>
public static class CatalogEditorForm
{
    /// <summary>A TN VED code is copied for the check only when it is made of ASCII digits.</summary>
    public static bool IsDigitCode(char value) => char.IsAsciiDigit(value);
}

/// <summary>Подписи вариативной оси в справочнике группы.</summary>
public static class VariativeGuidance
{
    /// <summary>
    /// The label GroupGuide.AxisFor gives an axis attribute with no more specific name; in light
    /// industry it marks the attribute whose value the size run varies.
    /// </summary>
    public const string UnitSelectableLabel = "торговое наименование";
}

/// <summary>Наименования атрибутов карточки, которые программа ищет по имени.</summary>
public static class CatalogAttributeNames
{
    public const string Article = "Артикул";
}

/// <summary>Статусы позиций размерного ряда (пакетной отправки карточек).</summary>
public static class ProductCardDraftStatus
{
    /// <summary>Sent and waiting for the catalog's answer; a GTIN arriving makes the row ready.</summary>
    public const string Waiting = "Ожидает подтверждения";
    public const string Ready = "Готово";
    public const string Success = "Черновик создан";
    public const string Sent = "Отправлено на модерацию";
}

/// <summary>Значения новой позиции размерного ряда по умолчанию.</summary>
public static class ProductCardDraftValues
{
    public const string DefaultArticleType = "Артикул";
    /// <summary>Equal to CatalogCardType.Unit: a plain card of one item.</summary>
    public const string DefaultCardType = "Единица товара";
    /// <summary>The package unit the editor falls back to when none is chosen.</summary>
    public const string DefaultUnit = "898";
}
