using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// Card statuses of the catalog (good_status and good_detailed_status), lower-case:
    /// NationalCatalogCardRow lower-cases the main status before comparing and matches detailed
    /// statuses ignoring case.
    /// </summary>
    public static class GoodStatus
    {
        public const string Created = "created";
        public const string Moderated = "moderated";
        public const string ActiveModeration = "active_moderation";
        public const string ActivePreModeration = "active_pre_moderation";
        public const string Rejected = "rejected";
        public const string ModerationReturned = "moderation_returned";
    }

    /// <summary>How an attribute's value is entered (NationalCatalogAttributeRow.EntryMethod).</summary>
    public static class EntryMethod
    {
        public const string PresetList = "Выбор из списка";
        public const string FreeInput = "Свободный ввод";
    }

    /// <summary>
    /// The attribute of the main technical-regulation document, the one the editor's
    /// «Нормативный документ» fills (ApplyStructuredFieldsToAttributes matches it by this phrase);
    /// the card list shows it with the technical regulations.
    /// </summary>
    public const string TnVedTechnicalRegulationAttribute = "Реквизиты основного документа технического регулирования";
}
