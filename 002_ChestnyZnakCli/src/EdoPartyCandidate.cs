namespace ChestnyZnakCli;

/// <summary>
/// A party's details for an EDO document: INN, KPP, name, EDO route id and address. Settings keeps
/// the remembered ones as JSON (edo-parties.bin); callers compare candidates by value.
/// </summary>
public sealed record EdoPartyCandidate(string? Inn, string? Kpp, string? Name, string? EdoId, string? Address);
