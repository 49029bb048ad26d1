using System.Windows;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    // Workspace tab keys: the same keys TryGetWorkspaceTab gives the sidebar items, so the tab
    // opened by an item and the key of the current section (CurrentWorkspaceKey) agree.
    private const string WorkspaceTabHome = "nav.home";
    private const string WorkspaceTabOperations = "nav.operations";
    private const string WorkspaceTabConnect = "nav.connect";
    private const string WorkspaceTabLicense = "nav.license";
    private const string WorkspaceTabLabelTemplates = "nav.labels";
    private const string WorkspaceTabSettings = "nav.settings";
    private const string WorkspaceTabCatalog = "nav.catalog";
    private const string WorkspaceTabCodes = "nav.codes";
    private const string WorkspaceTabSuz = "nav.suz";
    private const string WorkspaceTabWarehouse = "nav.warehouse";
    private const string WorkspaceTabIntroduction = "nav.introduction";
    private const string WorkspaceTabRemarking = "nav.remarking";
    private const string WorkspaceTabDocuments = "nav.documents";
    private const string WorkspaceTabEdo = "nav.edo";
    private const string WorkspaceTabMarketplaces = "nav.marketplaces";
    private const string WorkspaceTabChecks = "nav.checks";

    /// <summary>
    /// The embedded overlay's tab. A new window opened from this tab ("--open-tab") gets the same
    /// key and opens the utilisation receipt, so the key is the one AppText gives that argument.
    /// </summary>
    private static string WorkspaceTabEmbedded => AppText.UtilisationTabArgument();

    private static string OverlayTabKey => WorkspaceTabEmbedded;

    /// <summary>Title of the codes section's tab (TryGetWorkspaceTab).</summary>
    private const string CodesTabTitle = "Коды";

    private const string ConnectionRequiredMessage =
        "Раздел откроется после подключения: выберите сертификат, организацию и товарную группу в разделе «Подключение».";

    private const string MissingSuzConnectionMessage =
        "Для организации не сохранено подключение к СУЗ за человека. Укажите OMS ID и идентификатор подключения в разделе «Подключение» и проверьте подключение.";

    private const string UserConnectionGuidance =
        "Укажите OMS ID и идентификатор подключения к СУЗ в разделе «Подключение» и нажмите «Проверить подключение».";

    /// <summary>Opens the SUZ orders section (from the set assembly window).</summary>
    internal void NavigateToSuzOrders() => NavSuz.IsChecked = true;

    /// <summary>Opens the set formation operation (after ordering set codes).</summary>
    internal void NavigateToSetFormation() => NavSetFormation.IsChecked = true;

    /// <summary>Opens the connect section at the SUZ ids (from the SUZ orders page).</summary>
    internal void NavigateToSuzConnectionSettings()
    {
        NavConnect.IsChecked = true;
        // The ids are brought into view once the connect section has been switched in.
        Dispatcher.BeginInvoke(() =>
        {
            SuzConnectionGroupBox.BringIntoView();
            ConnectionOmsIdTextBox.Focus();
        });
    }

    /// <summary>The sidebar's marking check button, shown when the program runs with --check.</summary>
    private void MarkingRequirement_Click(object sender, RoutedEventArgs e) => MarkingRequirementCheck.Open(this);
}
