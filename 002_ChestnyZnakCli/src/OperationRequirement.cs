namespace ChestnyZnakCli;

/// <param name="Code">Код операции согласно классификатору кодов статуса товара.</param>
/// <param name="DisplayName">Наименование операции согласно классификатору кодов статуса товара.</param>
/// <param name="RequiredCodeStatus">Требуемый статус кода маркировки; null, если статус не требуется.</param>
/// <param name="CodeForm">В каком виде и внутри какой упаковки должен быть введён товар.</param>
/// <param name="TnvedFromNationalCatalogWhenRequired">ТН ВЭД товара брать из национального каталога,
/// когда он требуется.</param>
public sealed record OperationRequirement(
    string Code,
    string DisplayName,
    string? RequiredCodeStatus,
    MarkingCodeForm CodeForm,
    bool TnvedFromNationalCatalogWhenRequired);
