namespace ChestnyZnakCli;

/// <summary>
/// Texts of the main window's connect, catalog and SUZ-ids parts. <see cref="Text"/> gives a text
/// of the hidden string table (j.daltedor) or of <see cref="LocalizationData.app"/> as it is shown.
/// </summary>
public static class Localization
{
    public static string Text(string? text) => text ?? "";
}

public static class LocalizationData
{
    /// <summary>The main window's texts that the hidden string table does not hold.</summary>
    public static class app
    {
        public const string vmpchknalzapsktoievuptekrsbqehv = "Сначала подключитесь к организации и выберите товарную группу.";
        /// <summary>The operation the introduction window opens with.</summary>
        public static string vpzkpokpoktooktsebe => Api.LkLoad;
        public const string vmqapdsozcyoy = "Создан документ: ";
        /// <summary>The product group combo's DisplayMemberPath.</summary>
        public const string label = nameof(ProductGroupItem.DisplayName);
        public const string vmteqounnuemnetvzk = "Доступно товарных групп: ";
        public const string abewgnrsbxgnbk = "; приостановлены: ";
        public const string abexb = ".";
    }
}
