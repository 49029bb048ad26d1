namespace ChestnyZnakCli;

/// <summary>
/// Texts and formats of the UPD wizard's route, marketplace and PDF import parts
/// (EdoDocumentWizardWindow.Import.cs).
/// </summary>
internal static class EdoNaming
{
    public const string EmptyValue = "";

    // The buyer's route.
    public const string NotCheckedSuffix = ": идентификатор введён вручную, у оператора не проверен";
    public const string RouteNotSaved = "Маршрут выбран, но не запомнен: ";
    public const string ScopeGuard = "Мастер открыт в другом контуре (тестовом или рабочем). Закройте его и создайте УПД заново.";
    public const string ChooseRouteFirst = "Выберите маршрут покупателя в ЭДО перед отправкой.";

    // The signer's authority: "1" signs under a power of attorney (the connection is a delegation).
    public const string DelegationAuthorityCode = "1";
    public const string DirectAuthorityCode = "0";

    // How the wizard was opened.
    public const string PdfImportHint = "Выберите PDF-файл УПД или ТОРГ-12: номер, стороны и товары заполнятся из него. Затем добавьте коды маркировки.";
    public const string FileImportHint = "Выберите файл с кодами маркировки: коды проверятся в Честном ЗНАКе и соберутся в строки товаров.";

    // A marketplace acceptance report.
    public const string MarketplaceSellerMismatch = "Отчёт маркетплейса относится к другому продавцу: ИНН продавца в отчёте не совпадает с подключённой организацией.";
    public const string MarketplaceNumberToolTip = "Номер назначается по истории УПД в Честном ЗНАКе, чтобы не повторить уже отправленный.";
    public const string MarketplaceBasisName = "Акт приёмки";
    public const string MarketplaceHintPrefix = "Акт приёмки № ";
    public const string NumberDateSeparator = " от ";
    public const string DateFormat = "dd.MM.yyyy";
    public const string MarketplaceHintReady = ": к отправке кодов ";
    public const string CountFormat = "N0";
    public const string MarketplaceHintProblems = ", не прошли проверку единиц товара: ";
    public const string MarketplaceHintSuffix = ". Проверьте покупателя, маршрут и подписанта и отправьте УПД.";
    // The caption of the source buttons hidden for a marketplace report (the saved codes).
    public const string MarketplaceHiddenButtonCaption = "Из сохранённых";
    public const string DefaultSignerPosition = "Директор";

    // A UPD or TORG-12 from PDF.
    public const string UpdPdfFilter = "PDF-файлы (*.pdf)|*.pdf";
    public const string UpdPdfDialogTitle = "PDF-файл УПД или ТОРГ-12";
    public const string UpdPdfReading = "Читаю PDF-файл...";
    public const string ForeignSellerPrefix = "\n\nВнимание: продавец в файле — ИНН ";
    public const string ForeignSellerMiddle = ", а подключена организация с ИНН ";
    public const string ForeignSellerSuffix = ". Реквизиты продавца из файла не будут применены.";
    public const string UpdPdfApplyQuestion = "\n\nЗаполнить документ этими данными?";
    public const string UpdPdfPreviewTitle = "Данные PDF-файла";
    public const string UpdPdfImportCancelled = "Загрузка из PDF отменена.";
    public const string UpdPdfLoadedMiddle = " загружен, товаров: ";
    public const string UpdPdfLoadedSuffix = ". Добавьте коды маркировки.";
    public const string UpdPdfImportFailed = "PDF-файл не прочитан.";
    public const string UpdPdfErrorTitle = "Загрузка PDF";
    // The importer's kind of a UPD (the other is TORG-12).
    public static string UpdSourceKind => j.daltedor.zef();
    public const string UpdBasisName = "Универсальный передаточный документ";
    public const string QuantityFormat = "0.###";
    public const string PriceFormat = "0.00";
    public const string NumberGroupSeparator = " ";
    public const string RussianCultureName = "ru-RU";

    // The buyer's route after a PDF, and the seller.
    public const string BuyerEdoIdLoadFailed = "Не удалось получить идентификатор покупателя в ЭДО: ";
    public const string BuyerEdoIdErrorTitle = "Маршрут покупателя";
    public const string SellerNotRemembered = "Реквизиты продавца не запомнены на этом компьютере.";
}
