/*
 * Holds the Russian texts and resource keys of the menu settings page as constants, in three
 * groups: the page title, keys of application resources, and on-screen hints, tooltips and button
 * texts.
 */
namespace ChestnyZnakCli;

/// <summary>Тексты и ключи ресурсов страницы настроек меню (SettingsPage).</summary>
internal static class L10n
{
    public const string Settings = "Настройки";

    /// <summary>Prefix of a section title's key in the nav layout; the same key MainWindow reads.</summary>
    public const string SectionTitleKeyPrefix = Shell.GroupHeaderPrefix;

    /// <summary>Keys of application resources (App.xaml).</summary>
    internal static class Res
    {
        public const string PageTitleStyle = "PageTitleStyle";
        /// <summary>
        /// The resource is found by this string, not by the constant's name, and the two differ.
        /// </summary>
        public const string MutedTextBrush = "MutedText";
        public const string SecondaryButtonStyle = "SecondaryButtonStyle";
        public const string CardBrush = "CardBrush";
        /// <summary>
        /// Here too the key text is not the constant's name.
        /// </summary>
        public const string InputBorderBrush = "BorderBrush";
    }

    internal static class Ui
    {
        public const string Settings_Hint = "Здесь можно переименовать разделы и пункты бокового меню, скрыть ненужные пункты и расставить их в удобном порядке. Изменения сразу видны в меню.";
        public const string Settings_Reset = "Вернуть исходный вид меню";
        public const string Settings_ResetConfirm = "Вернуть исходные названия, порядок и видимость всех пунктов меню?";
        public const string Settings_SectionName = "Раздел";
        /// <summary>
        /// Ends with a colon and a space, so a name can follow it directly.
        /// </summary>
        public const string Settings_RenameTip = "Исходное название: ";
        public const string Settings_Shown = "Показывать пункт в меню";
        public const string Settings_Fixed = "Этот пункт нельзя скрыть";
        /// <summary>
        /// A single arrow glyph used as button content; the matching tooltip text follows it.
        /// </summary>
        public const string Settings_Up = "▲";
        public const string Settings_MoveUpTip = "Переместить выше";
        public const string Settings_Down = "▼";
        public const string Settings_MoveDownTip = "Переместить ниже";
    }
}
