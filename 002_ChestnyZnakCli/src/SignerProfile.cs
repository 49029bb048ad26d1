using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>Сохранённый профиль подписанта: ФИО и должность.</summary>
public record SignerProfile(string Surname, string Name, string Patronymic, string Position);
