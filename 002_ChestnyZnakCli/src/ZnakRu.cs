/*
 * Gathers the Russian texts of the main window's balance panel, home page, operation tabs and
 * tooltips, and gives each sidebar operation item the operation code the document wizard opens.
 * Every member is a static expression-bodied property, so each read evaluates again: the texts are
 * fixed, while the operation codes read Api and DocumentOperationCodes at the moment they are
 * asked for.
 */
namespace ChestnyZnakCli;

/// <summary>
/// Texts of the main window's balance, home page and operation sections, and the operation codes
/// that the sidebar's operation items open in the document wizard.
/// </summary>
internal static class ZnakRu
{
    // Sidebar balance and top-up.
    public static string NoValue => "";
    public static string NotConnectedDash => "—";
    public static string ProductType => "не ведётся для группы";
    public static string LoadingBalance => "Загрузка…";
    public static string Currency => "₽";
    public static string DataUnavailable => "нет данных";
    /// <summary>
    /// Ends with "№ " so the contract number can be appended directly.
    /// </summary>
    public static string BalanceContract => "Договор № ";
    /// <summary>
    /// Ends with a colon and a space for the product group appended after it.
    /// </summary>
    public static string BalanceRefreshedFor => "Баланс лицевого счёта по товарной группе: ";
    public static string BalanceLoadFailed => "не загружен";
    public static string TopUp => "Пополнение баланса";
    public static string TopUpTitle => "Пополнение баланса";
    public static string OpenedChestnyZnakTopUp => "Открыт личный кабинет Честного знака: пополните баланс там.";
    public static string BrowserError => "Не удалось открыть браузер";

    // The operations of the sidebar's items: the document wizard's codes of these operations.
    public static string DocumentDescription => Api.DocWithdraw;
    /// <summary>
    /// Each of these reads its source member on every access, so it returns whatever Api or
    /// DocumentOperationCodes holds at that moment.
    /// </summary>
    public static string DocumentWithdraw => Api.LkReceipt;
    public static string DocumentReturn => Api.LkReturn;
    /// <summary>
    /// The null-forgiving operator only silences the compiler's nullable warning and checks nothing
    /// at run time, so a null in DocumentOperationCodes reaches the caller as null; the same holds
    /// for the next two lines, while DocumentUtilTransfer has no such operator.
    /// </summary>
    public static string DocumentSetAggregation => DocumentOperationCodes.SetFormation!;
    public static string DocumentAggregation => DocumentOperationCodes.Packaging!;
    public static string DocumentLpOutcome => DocumentOperationCodes.AtkTransfer!;
    public static string DocumentUtilTransfer => DocumentOperationCodes.Eaeu;
    public static string DocumentLpIntroduceOst => Api.EaeuReceipt;
    public static string DocumentLpUtilisation => Api.Utilisation;

    // Operation tabs: their titles and messages.
    public static string ConnectFirstForOperation => "Сначала подключитесь к организации и выберите товарную группу в разделе «Подключение».";
    public static string Operation => "Операция";
    /// <summary>
    /// Meant for a connection whose chosen product group lacks the operation, unlike
    /// ConnectFirstForOperation, which asks for a connection first.
    /// </summary>
    public static string OperationUnavailable => "Эта операция недоступна для выбранной товарной группы.";
    public static string CorrectionWorkspace => "Корректировка сведений";
    public static string WithdrawalWorkspace => "Вывод из оборота";
    public static string ReturnWorkspace => "Возврат в оборот";
    public static string SetFormationWorkspace => "Формирование наборов";
    public static string AggregationWorkspace => "Агрегация";
    public static string AtkWorkspace => "АТК";
    public static string UtilTransferWorkspace => "Отгрузка в ЕАЭС";
    public static string WriteOffWorkspace => "Списание";

    // Home page and the connection state.
    public static string ReadyPrefix => "Подключено, товарная группа: ";
    /// <summary>
    /// The disconnected line; ReadyPrefix is the connected one and takes the group's name after its
    /// colon and space.
    /// </summary>
    public static string ConnectionFromSidebar => "Не подключено: выберите сертификат и организацию в разделе «Подключение».";
    public static string AfterConnectionOpenProducts => "Сменить товарную группу";
    public static string Connect => "Подключиться";
    public static string NoAllowedProductGroups => "Нет доступных товарных групп";
    /// <summary>
    /// These two give the reason an operation item is off: no connection yet, or a group without
    /// that operation.
    /// </summary>
    public static string OperationNeedsConnection => "Доступно после подключения к организации";
    public static string OperationNotForGroup => "Недоступно для выбранной товарной группы";
    public static string Connected => "Подключено";
    public static string NotConnected => "Не подключено";

    // Tooltips of the operation items once connected.
    public static string HintAfterConnectionDescription => "Исправить сведения о товаре в Честном знаке: дату производства, срок годности, разрешительные документы.";
    public static string WizardOutcomeSubtitle => "Вывести коды из оборота: продажа вне кассы, передача, использование для собственных нужд.";
    public static string HintAfterConnectionReturn => "Вернуть в оборот товар, выведенный из оборота (возврат от покупателя).";
    public static string HintAfterConnectionSetAggregation => "Собрать товары в наборы и сообщить об этом в Честный знак.";
    public static string HintAfterConnectionIntroduce => "Принять товар, ввезённый из стран ЕАЭС.";
    public static string HintUtilTransferWorkspace => "Отгрузить товар в страны ЕАЭС и вывести его коды из оборота в России.";
    public static string HintWriteOffWorkspace => "Списать товар: утрата, порча, уничтожение.";
    /// <summary>
    /// A tooltip that names no particular operation.
    /// </summary>
    public static string HintAfterConnectionGeneric => "Открыть операцию с кодами выбранной товарной группы.";
}
