using System.IO;
using System.Text.Json;

namespace ChestnyZnakCli
{
    /// <summary>Адрес пользователя, который он оставил при активации в этой установке.
    /// <para>Адрес привязан к идентификатору лицензии: при другом идентификаторе,
    /// чужом или повреждённом файле возвращается пустая строка.</para>
    /// </summary>
    internal sealed record SupportReplyContact(string LicenseId, string Email)
    {
        private static string FilePath => AppDataPaths.Combine("license-email.json");

        public static string Read(string licenseId)
        {
            try
            {
                if (!File.Exists(FilePath)) return UiText.Empty;
                var saved = JsonSerializer.Deserialize<SupportReplyContact>(File.ReadAllText(FilePath));
                // A file written for another license ID is ignored, so its address is never shown
                // for this license.
                return saved?.LicenseId == licenseId ? saved.Email : UiText.Empty;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return UiText.Empty;
            }
        }

        public static void Save(string licenseId, string email)
        {
            try
            {
                Directory.CreateDirectory(AppDataPaths.Root);
                // A single record is kept; saving for a new license overwrites the address of the
                // previous one.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(new SupportReplyContact(licenseId, email)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ошибка сохранения адреса не мешает активации.
            }
        }
    }
}
