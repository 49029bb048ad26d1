namespace ChestnyZnakCli;

/// <summary>
/// Значения справочника ОКПД2 карточки (CatalogOkpd) и строки результата массовой загрузки
/// (CatalogImportResultRow).
/// </summary>
internal static class Literals
{
    public static string Blank() => "";

    // ── OKPD2 (CatalogOkpd) ──────────────────────────────────────────────────

    // The two tab-separated tables embedded in the assembly (their logical names in the project):
    // TN VED (first 6 digits) → OKPD2 families (first 8 characters, comma-separated), and OKPD2
    // code → name.
    public static string FamiliesResource() => "ChestnyZnakCli.Okpd2Families.tsv";
    public static string NamesResource() => "ChestnyZnakCli.Okpd2Names.tsv";

    /// <summary>
    /// An OKPD2 code at the start of the text: two digits and up to three dotted groups, so
    /// "14.13.21.120 — Брюки" gives "14.13.21.120" and the family "14.13.21" stays itself.
    /// </summary>
    public static string OkpdCodePattern() => @"^\d{2}(?:\.\d{1,3}){0,3}";

    public static string CodeNameSeparator() => " — ";
    public static string UnknownOkpdName() => "наименование не найдено";

    // Baby carriages (ТН ВЭД 8715 00 100 0) take one OKPD2 code; a group-level field offers its
    // group, the code's first 8 characters.
    public static string PramTnved() => "8715001000";
    public static string PramOkpd() => "30.92.40.000";
    public static string PramOkpdAlternative() => PramOkpd()[..8];

    // A code whose OKPD2 codes are picked by name within one group. The callers do not tell which
    // code it is: none is set (no TN VED code has ten zeros), so no code takes this branch.
    public static string SpecialTnved() => "0000000000";
    public static string SpecialOkpdGroup() => "";
    public static string SpecialNamePrefix() => "";

    public static string NoPresetMatchHint() => "Ни один код ОКПД2 из справочника атрибута не подходит к этому коду ТН ВЭД: проверьте код ТН ВЭД.";
    public static string NothingFoundHint() => "Коды ОКПД2 для этого кода ТН ВЭД не найдены: укажите код ОКПД2 вручную.";
    public static string GroupLevelHint() => "Укажите группу ОКПД2 — первые 8 знаков кода.";
    public static string PramHint() => "Для детских колясок допустим только код ОКПД2 " + PramOkpd() + ".";
    public static string PresetHint() => "Коды ОКПД2 из справочника атрибута, подходящие к коду ТН ВЭД.";
    public static string FamilyHint() => "Коды ОКПД2, соответствующие коду ТН ВЭД: выберите подходящий.";

    // ── Bulk import result row (CatalogImportResultRow) ──────────────────────

    public static string GtinPropertyName() => nameof(CatalogImportResultRow.Gtin);
    public static string StatusPropertyName() => nameof(CatalogImportResultRow.Status);
    public static string OkFlagPropertyName() => nameof(CatalogImportResultRow.IsOk);
    public static string ErrorFlagPropertyName() => nameof(CatalogImportResultRow.IsError);
    public static string AttentionFlagPropertyName() => nameof(CatalogImportResultRow.NeedsAttention);
    public static string FeedIdPropertyName() => nameof(CatalogImportResultRow.FeedId);
    public static string ResultPropertyName() => nameof(CatalogImportResultRow.Result);
    public static string SignedPropertyName() => nameof(CatalogImportResultRow.Signed);

    // The statuses CatalogImportWindow writes: a created draft (also after moderation was asked
    // for) is the one that may be signed; moderation that failed needs attention, moderation
    // still to be asked for after the feed does not.
    public static string OkStatusPrefix() => "Черновик создан";
    public static string ErrorStatus() => "Ошибка";
    public static string ModerationStatus() => "Модерация не выполнена";
    public static string ModerationPendingStatus() => "Отправлено на модерацию";
}
