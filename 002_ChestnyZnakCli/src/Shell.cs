namespace ChestnyZnakCli;

/// <summary>Ключи разметки главного окна, общие для меню и страницы настроек.</summary>
internal static class Shell
{
    /// <summary>
    /// Prefix of a section title's key in the nav layout's Titles map (MainWindow.ApplyNavLayout);
    /// item names are stored bare, so the two never collide. SettingsPage writes it as L10n.SectionTitleKeyPrefix.
    /// </summary>
    public const string GroupHeaderPrefix = "group:";
}

/// <summary>Ключи рабочих областей, которые проверяются отдельно от вкладок меню.</summary>
internal static class WorkspaceKeys
{
    /// <summary>
    /// The multi-search workspace, open only in sandbox mode (MainWindow.IsAvailableInCurrentEnvironment).
    /// No menu item carries this key yet, in the "nav.*" form of the workspace tab keys.
    /// </summary>
    public const string MultiSearch = "nav.multisearch";

    /// <summary>
    /// The utilisation workspace: ProductGroupRules.IsWorkspaceAvailable answers for it with
    /// RequiresManualUtilisation, the same rule MainWindow applies to the utilisation item.
    /// </summary>
    public static string Utilization => j.daltedor.vhk();
}

/// <summary>
/// Workspaces looked up by their tab key (the keys of MainWindow's detached windows, "nav.*" as
/// MainWindow.TryGetWorkspaceTab gives them).
/// </summary>
internal static class Module
{
    public const string Warehouse = "nav.warehouse";
    public const string Catalog = "nav.catalog";
    public const string SystemSettings = "nav.settings";
}
