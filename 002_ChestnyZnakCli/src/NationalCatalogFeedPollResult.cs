namespace ChestnyZnakCli;

/// <summary>Единый итоговый статус загрузки карточки, калькулированный из любого формата ответа НК.</summary>
public sealed record NationalCatalogFeedPollResult(string RawStatus, bool IsTerminal, bool IsRejected);
