namespace ChestnyZnakCli;

/// <summary>Ключи ресурсов приложения (App.xaml), которые главное окно берёт по имени.</summary>
internal static class UiResourceKeys
{
    /// <summary>TextBlock style of a sidebar group header; MainWindow.NavSections tells headers by it.</summary>
    public const string NavSubheader = "NavSubheader";
    public const string Text = "TextPrimaryBrush";
    public const string MonoFont = "MonoFont";
    public const string TextMuted = "MutedText";
    public const string TextSecondary = "TextSecondaryBrush";
    public const string CheckButton = "CheckButton";
}

/// <summary>Ключи ресурсов приложения для окна ранее оформленных заказов наборов (SuzOrderWindow).</summary>
internal static class AppResources
{
    public const string AppBackgroundBrush = "AppBackgroundBrush";
    public const string TextSecondaryBrush = "TextSecondaryBrush";
    public const string PageTitleStyle = "PageTitleStyle";
    public const string CardStyle = "CardStyle";
}
