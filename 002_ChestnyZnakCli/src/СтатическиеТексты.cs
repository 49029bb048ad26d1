namespace ChestnyZnakCli;

/// <summary>Тексты и имена файлов выбора столбцов таблиц (ColumnChooser).</summary>
internal static class СтатическиеТексты
{
    /// <summary>Folder of the saved column choices under local application data: the program's data folder.</summary>
    public static string ЕдиныйАтласОИВ() => AppMeta.UpdTitle;
    public static string ColumnsPrefix() => "columns-";
    public static string JsonSuffix() => ".json";
    public static string LayoutSuffix() => "-layout";

    /// <summary>
    /// The codes table's key (MainWindow's "results:main"): its chooser gets a search box, and its
    /// saved files written under the old plain code header are migrated.
    /// </summary>
    public static string CodesTableKey() => Strings.ResultsLayoutKey;
    public static string PlainCis() => "Код";
    public static string Cis() => "Код КИ";
    public static string PrintCount() => "Кол-во печати";

    public static string ColumnsChooserInfo() => "Отметьте столбцы, которые нужно показывать. Порядок меняется кнопками «Выше» и «Ниже» или перетаскиванием за значок слева.";
    public static string SearchLabel() => "_Поиск столбца:";
    public static string MoveUp() => "Выше";
    public static string MoveDown() => "Ниже";
    public static string Ok() => "Готово";
    public static string DragHandle() => "☰";
    public static string DragHandleToolTip() => "Перетащите, чтобы изменить порядок столбцов";

    /// <summary>Drag-and-drop data format of a column dragged inside the chooser's list.</summary>
    public static string MarkAssistBw1CColumn() => "MarkAssist.DataGridColumn";
}
