namespace ChestnyZnakCli;

// Items of the codes and documents sections' filter lists. Each list starts with an item whose
// code is null, meaning "all"; the combos show DisplayName.

/// <summary>An emission type of the codes search and the codes table's filter (cises "emissionType").</summary>
public record EmissionTypeItem(string? Code, string DisplayName);

/// <summary>A document status of the documents list's filter.</summary>
public record DocumentFilterItem(string? Code, string DisplayName);

/// <summary>
/// A document type of the documents list's filter: every type code that shares one Russian name,
/// so the list shows each name once.
/// </summary>
public record DocumentTypeFilterItem(List<string>? Codes, string DisplayName);

/// <summary>A direction of the documents and EDO lists (<see cref="DocumentDirections"/>).</summary>
public record DocumentDirectionItem(string Code, string DisplayName);
