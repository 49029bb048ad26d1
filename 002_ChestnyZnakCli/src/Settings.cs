/*
 * Keeps per-user application settings as small encrypted JSON files in the local application data
 * folder, one file per kind of data, most holding a dictionary keyed by a normalized INN, a
 * thumbprint or a combined "a|b" string. Every file access runs under the single Sync lock.
 * Writers do a full read-modify-write: LoadSecure unprotects and parses the whole file, one entry
 * changes, and SaveSecure serializes it, protects it through SecureStorage and replaces the file
 * through a temporary ".new" copy. When a protected file is absent, LoadSecure reads the plain
 * JSON copy from the roaming folder, rewrites it in protected form and deletes the roaming copy.
 * The catalog cache alone uses the large-file helpers, which add gzip and higher size limits.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChestnyZnakCli;

/// <summary>
/// All members are static, so no state lives in memory between calls; every load reads the file
/// again, and every save rewrites the whole value.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Serializes all loads and saves within this process. C# locks are re-entrant, so a method
    /// that already holds it can call LoadCertInnMap, LoadOmsIdMap or LoadSuzConnections, which
    /// take it again. Separate processes are not covered by it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// The same options are used for reading and writing, so property names round-trip unchanged.
    /// Compact output keeps the files small.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    // Поверхность подписи и приватные настройки принадлежат профилю текущего пользователя.
    // Папка Roaming остается только источником миграции старых ярлыков/MSIX-сборок; при
    // следующем сохранении данные перемещаются в LocalApplicationData.
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppMeta.UpdTitle);
    /// <summary>
    /// Used only as a migration source by LoadSecure. Nothing is written here, and each file
    /// successfully migrated from here is deleted.
    /// </summary>
    private static readonly string RoamingSettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppMeta.UpdTitle);
    /// <summary>
    /// Each .bin path holds one protected JSON value. The file name passed with it to LoadSecure is
    /// the plain JSON copy looked for in the roaming folder.
    /// </summary>
    private static readonly string CertSettingsPath = Path.Combine(SettingsDirectory, "cert-inn.bin");
    private static readonly string OrgNamesPath = Path.Combine(SettingsDirectory, "org-names.bin");
    private static readonly string SignerProfilesPath = Path.Combine(SettingsDirectory, "signer-profiles.bin");
    private static readonly string EdoPartiesPath = Path.Combine(SettingsDirectory, "edo-parties.bin");
    private static readonly string OmsIdPath = Path.Combine(SettingsDirectory, "oms-id.bin");
    private static readonly string SuzConnectionsPath = Path.Combine(SettingsDirectory, "suz-connections.bin");
    /// <summary>
    /// Read and written only through LoadLargeSecure and SaveLargeSecure. It is gzip-compressed
    /// before protection and has no roaming fallback.
    /// </summary>
    private static readonly string SuzCatalogCachePath = Path.Combine(SettingsDirectory, "suz-catalog-cache.bin");
    private static readonly string SuzOrderMethodsPath = Path.Combine(SettingsDirectory, "suz-order-methods.bin");
    private static readonly string SandboxModePath = Path.Combine(SettingsDirectory, "sandbox-mode.bin");
    private static readonly string InterfaceStatePath = Path.Combine(SettingsDirectory, "interface-state.bin");
    private static readonly string CopyTableStatePath = Path.Combine(SettingsDirectory, "copy-table-state.bin");
    private static readonly string SuzOrderReportsPath = Path.Combine(SettingsDirectory, "suz-order-reports.bin");
    private static readonly string SuzOrderCommentsPath = Path.Combine(SettingsDirectory, "suz-order-comments.bin");
    private static readonly string TopUpEmailsPath = Path.Combine(SettingsDirectory, "suz-topup-emails.bin");
    private static readonly string SandboxGtinCountersPath = Path.Combine(SettingsDirectory, "sandbox-gtin-counters.bin");

    /// <summary>
    /// Kept per environment, organisation and signer certificate. RememberEdoDelegation maps each
    /// field to one attribute of the element it validates.
    /// </summary>
    public sealed record EdoDelegation(string Id, DateTime IssueDate, string Number, string StorageUrl);
    /// <summary>
    /// Stored as a single value rather than a dictionary, so each save replaces the previous
    /// connection.
    /// </summary>
    public sealed record LastConnection(string Thumbprint, string OrganisationInn, string AuthenticationInn, string ProductGroup, bool ViaDelegation);
    private sealed record SandboxModeState(bool Enabled);
    private sealed record InterfaceState(double ScalePercent);
    public sealed record CopyTableState(string RowSource, bool IncludeHeaders, string[] Columns);
    /// <summary>
    /// ReportIds is stored as passed and stays null when the caller omits it.
    /// </summary>
    public sealed record SuzOrderReportState(string ReportId, string Status, IReadOnlyList<string>? ReportIds = null);

    /// <summary>
    /// Builds the key "scope|INN|thumbprint". An invalid INN or a thumbprint shorter than 40
    /// characters after normalization throws, so no delegation is read or written under a partial
    /// key. Because the INN has already passed validation, the EnvironmentOrganisationKey part is
    /// never empty here.
    /// </summary>
    public static string EdoDelegationKey(string inn, string thumbprint)
    {
        if (!InputValidation.TryNormalizeInn(inn, out inn))
            throw new ArgumentException("Отсутствует корректный ИНН абонента.");
        thumbprint = InputValidation.NormalizeThumbprint(thumbprint);
        if (thumbprint.Length < 40)
            throw new ArgumentException("Для включения доверенности обязательно выберите сертификат подписанта.");
        return EnvironmentOrganisationKey(inn) + "|" + thumbprint;
    }

    // Ключ учитывает среду, организацию и сертификат подписанта.
    public static EdoDelegation? LoadEdoDelegation(string inn, string thumbprint)
    {
        // Key errors throw here, before the lock is taken. A missing or unreadable file gives an
        // empty dictionary, so an unknown key yields null rather than an exception.
        var key = EdoDelegationKey(inn, thumbprint);
        lock (Sync)
            return (LoadSecure<Dictionary<string, EdoDelegation>>(Path.Combine(SettingsDirectory, "edo-delegations.bin"), "edo-delegations.json") ?? [])
                .GetValueOrDefault(key);
    }

    public static void RememberEdoDelegation(string inn, string thumbprint, EdoDelegation value)
    {
        // The key is computed first, so a bad INN or thumbprint throws before any validation or
        // file work.
        var key = EdoDelegationKey(inn, thumbprint);
        // The value is checked in the same form it will take in the document before anything is
        // stored, so an invalid delegation never reaches the file. When Number is blank the null
        // argument adds no attribute, so the element has no number rather than an empty
        // one.
        MarketplaceUpd.ValidateDelegation(new System.Xml.Linq.XElement("ФИЛица",
            new System.Xml.Linq.XAttribute("ИдДовер", value.Id),
            new System.Xml.Linq.XAttribute("ДатаВыдДовер", value.IssueDate.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)),
            string.IsNullOrWhiteSpace(value.Number) ? null! : new System.Xml.Linq.XAttribute("НомДовер", value.Number),
            new System.Xml.Linq.XAttribute("ВыданКем", value.StorageUrl)));
        lock (Sync)
        {
            var path = Path.Combine(SettingsDirectory, "edo-delegations.bin");
            // Reading inside the same lock as the write stops concurrent callers in this process
            // from losing each other's entries.
            var values = LoadSecure<Dictionary<string, EdoDelegation>>(path, "edo-delegations.json") ?? [];
            values[key] = value;
            SaveSecure(path, values);
        }
    }

    public static LastConnection? LoadLastConnection()
    {
        lock (Sync)
            return LoadSecure<LastConnection>(Path.Combine(SettingsDirectory, "last-connection.bin"), "last-connection.json");
    }

    public static void SaveLastConnection(LastConnection value)
    {
        lock (Sync)
            SaveSecure(Path.Combine(SettingsDirectory, "last-connection.bin"), value);
    }

    public static bool LoadSandboxMode()
    {
        // A missing file, an unreadable file or a null state all count as disabled.
        lock (Sync)
            return LoadSecure<SandboxModeState>(SandboxModePath, "sandbox-mode.json")?.Enabled == true;
    }

    public static void SaveSandboxMode(bool enabled)
    {
        lock (Sync)
            SaveSecure(SandboxModePath, new SandboxModeState(enabled));
    }

    public static double LoadInterfaceScalePercent()
    {
        lock (Sync)
        {
            // Defaults to 100 when nothing is stored or the file cannot be read.
            var value = LoadSecure<InterfaceState>(InterfaceStatePath, "interface-state.json")?.ScalePercent ?? 100d;
            // The value is rounded to a multiple of 5 and clamped to 70–150. For example, 87.4
            // gives 87.4/5 = 17.48, which rounds to 17 and returns 85. A value of 162 gives 160,
            // which is clamped to 150. Math.Round defaults to rounding midpoints to even, so 92.5
            // gives 18.5, which becomes 18 and returns 90.
            return Math.Clamp(Math.Round(value / 5d) * 5d, 70d, 150d);
        }
    }

    public static void SaveInterfaceScalePercent(double value)
    {
        // The value is normalized the same way before saving, so values written here are always
        // multiples of 5 between 70 and 150.
        value = Math.Clamp(Math.Round(value / 5d) * 5d, 70d, 150d);
        lock (Sync)
            SaveSecure(InterfaceStatePath, new InterfaceState(value));
    }

    public static CopyTableState? LoadCopyTableState()
    {
        lock (Sync)
            return LoadSecure<CopyTableState>(CopyTableStatePath, "copy-table-state.json");
    }

    public static void SaveCopyTableState(CopyTableState value)
    {
        lock (Sync)
            SaveSecure(CopyTableStatePath, value);
    }

    /// <summary>
    /// Reserves count consecutive serial numbers for an organisation INN and a ten-digit prefix,
    /// and returns the first one. The caller owns numbers next through next+count-1. It throws
    /// outside sandbox mode, on an invalid INN, on a prefix that is not exactly ten digits, or on a
    /// count outside 1..1000.
    /// </summary>
    public static int ReserveSandboxGtinSerials(string organisationInn, string prefix, int count)
    {
        if (!EnvironmentMode.IsSandbox)
            throw new InvalidOperationException("Счётчик серийных номеров стенда нельзя использовать вне режима песочницы.");
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) ||
            prefix.Length != 10 || !prefix.All(char.IsDigit))
            throw new ArgumentException("Некорректный ключ счётчика серийных номеров.");
        if (count is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(count));

        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, int>>(SandboxGtinCountersPath, "sandbox-gtin-counters.json")
                         ?? [];
            var key = organisationInn + "|" + prefix;
            // Случайное начальное смещение позволяет параллельным окнам не конкурировать
            // за одни и те же первые номера, а общий ключ предотвращает повтор на стенде.
            var next = values.GetValueOrDefault(key, (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1000L));
            // The range for each key ends at 1000. Continuing the example, a later request for 20
            // gives 990+20 = 1010 and throws, while a request for 10 still fits and returns 990.
            if (next + count > 1000)
                throw new InvalidOperationException("Для префикса стенда закончились уникальные серийные номера.");

            // The counter is saved before returning, so the numbers stay reserved even if the
            // caller fails afterwards.
            values[key] = next + count;
            SaveSecure(SandboxGtinCountersPath, values);
            return next;
        }
    }

    public static SuzOrderReportState? LoadSuzOrderReport(string organisationInn, string orderId)
    {
        // Invalid input returns null instead of throwing. The order id is trimmed in the key, so "
        // 42 " and "42" share one entry.
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) || string.IsNullOrWhiteSpace(orderId))
            return null;
        lock (Sync)
            return (LoadSecure<Dictionary<string, SuzOrderReportState>>(SuzOrderReportsPath, "suz-order-reports.json") ?? [])
                .GetValueOrDefault(organisationInn + "|" + orderId.Trim());
    }

    // Отчёт о вводе кодов привязан к организации и заявке, а не к сертификату подписанта.
    public static void RememberSuzOrderReport(string organisationInn, string orderId, string reportId, string status, IReadOnlyList<string>? reportIds = null)
    {
        // Invalid input is ignored silently and nothing is written.
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) ||
            string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(reportId))
            return;
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, SuzOrderReportState>>(SuzOrderReportsPath, "suz-order-reports.json") ?? [];
            // The report id is cut to 200 characters and the status to 60, then the status is
            // upper-cased; for example, " done " is stored as "DONE".
            values[organisationInn + "|" + orderId.Trim()] = new SuzOrderReportState(
                Clean(reportId, 200), Clean(status, 60).ToUpperInvariant(), reportIds);
            SaveSecure(SuzOrderReportsPath, values);
        }
    }

    public static Dictionary<string, string> LoadSuzOrderComments(string organisationInn)
    {
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn))
            return [];
        lock (Sync)
        {
            // Комментарии заказов принадлежат локальному рабочему месту и хранятся
            // с привязкой к ИНН организации.
            var values = LoadSecure<Dictionary<string, string>>(SuzOrderCommentsPath, "suz-order-comments.json")
                         ?? [];
            var prefix = organisationInn + "|";
            // Keys have the form "INN|orderId". Filtering on "INN|" and cutting that prefix
            // returns a map from order id to comment for this organisation only. The trailing bar
            // in the ordinal match keeps a ten-digit INN from matching a twelve-digit one that
            // starts with it.
            return values.Where(x => x.Key.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(x => x.Key[prefix.Length..], x => x.Value, StringComparer.Ordinal);
        }
    }

    public static void RememberSuzOrderComment(string organisationInn, string orderId, string comment)
    {
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) || string.IsNullOrWhiteSpace(orderId))
            return;
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, string>>(SuzOrderCommentsPath, "suz-order-comments.json")
                         ?? [];
            var key = organisationInn + "|" + orderId.Trim();
            // A blank comment deletes the entry, so clearing the text removes the stored comment
            // instead of keeping an empty one.
            if (string.IsNullOrWhiteSpace(comment))
                values.Remove(key);
            else
                values[key] = comment.Trim();
            SaveSecure(SuzOrderCommentsPath, values);
        }
    }

    // Сохраняем выбранный способ выпуска в привязке к организации и номеру заявки,
    // чтобы его можно было показать в строке реестра после перезапуска.
    public static string? LoadSuzOrderMethod(string organisationInn, string orderId)
    {
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) ||
            string.IsNullOrWhiteSpace(orderId))
            return null;
        lock (Sync)
            return (LoadSecure<Dictionary<string, string>>(SuzOrderMethodsPath, "suz-order-methods.json") ?? [])
                .GetValueOrDefault(organisationInn + "|" + orderId.Trim());
    }

    public static void RememberSuzOrderMethod(string organisationInn, string orderId, string releaseMethod)
    {
        // A release method that is not a key of SuzReference.ReleaseMethodTypeNamesRu is ignored
        // silently, so only known methods are stored.
        if (!InputValidation.TryNormalizeInn(organisationInn, out organisationInn) ||
            string.IsNullOrWhiteSpace(orderId) ||
            !SuzReference.ReleaseMethodTypeNamesRu.ContainsKey(releaseMethod))
            return;
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, string>>(SuzOrderMethodsPath, "suz-order-methods.json") ?? [];
            values[organisationInn + "|" + orderId.Trim()] = releaseMethod;
            SaveSecure(SuzOrderMethodsPath, values);
        }
    }

    // Кэш привязан к ИНН организации и товарной группе: снимок другой
    // организации не должен подменять актуальные данные.
    public static SuzCatalogCacheEntry? LoadSuzCatalogCache(string inn, string group)
    {
        if (!InputValidation.TryNormalizeInn(inn, out inn))
            return null;
        // The group is trimmed and lower-cased in the key, so " LP " and "lp" address the same
        // entry.
        var key = inn + "|" + group.Trim().ToLowerInvariant();
        lock (Sync)
        {
            var values = LoadLargeSecure<Dictionary<string, SuzCatalogCacheEntry>>(SuzCatalogCachePath);
            // The merge runs only when the group argument is exactly "lp", the file was read, and
            // the file has no entry under the requested key.
            if (group == "lp" && values is not null && !values.ContainsKey(key))
            {
                // Если записи для запрошенной группы нет, объединяем записи других групп
                // той же организации только на время чтения.
                var legacyEntries = values
                    .Where(pair => pair.Key.StartsWith(inn + "|", StringComparison.Ordinal))
                    .Select(pair => pair.Value)
                    .ToList();
                if (legacyEntries.Count > 0)
                {
                    // Items from every entry of this INN are grouped by GoodId when it is
                    // positive, and otherwise by normalized GTIN. The last item met in each group
                    // wins. The merged entry takes the newest SavedAt of the entries it combines.
                    // The result is returned but not written back.
                    var mergedItems = legacyEntries.SelectMany(entry => entry.Items)
                        .GroupBy(item => item.GoodId <= 0
                            ? "gtin:" + LabelCatalogData.NormalizeGtin(item.Gtin)
                            : $"good:{item.GoodId}")
                        .Select(items => items.Last())
                        .ToList();
                    return new SuzCatalogCacheEntry(
                        legacyEntries.Max(entry => entry.SavedAt), mergedItems);
                }
            }

            // Returns null when the file is missing, too large or unreadable.
            return values?.GetValueOrDefault(key);
        }
    }

    public static void SaveSuzCatalogCache(string inn, string group, SuzCatalogCacheEntry entry)
    {
        // Unlike the load, an invalid INN throws here, so no entry is stored under an unbound key.
        if (!InputValidation.TryNormalizeInn(inn, out inn))
            throw new ArgumentException("Кэш каталога привязывается к ИНН организации.");
        var key = inn + "|" + group.Trim().ToLowerInvariant();
        lock (Sync)
        {
            // The whole dictionary for all organisations and groups is rewritten on each save.
            var values = LoadLargeSecure<Dictionary<string, SuzCatalogCacheEntry>>(SuzCatalogCachePath) ?? [];
            values[key] = entry;
            SaveLargeSecure(SuzCatalogCachePath, values);
        }
    }

    public static Dictionary<string, string> LoadSuzConnections()
    {
        lock (Sync)
            return LoadSecure<Dictionary<string, string>>(SuzConnectionsPath, "suz-connections.json") ?? [];
    }

    /// <summary>
    /// Returns an empty string for an invalid INN. Callers that build keys from it get an empty
    /// scope part in that case.
    /// </summary>
    public static string EnvironmentOrganisationKey(string inn)
    {
        if (!InputValidation.TryNormalizeInn(inn, out inn))
            return "";
        // Стенд и боевой контур принадлежат разным тенантам СУЗ. Идентификатор
        // проверочного подключения нельзя применять после переключения режима.
        return EnvironmentMode.CacheScope + "|" + inn;
    }

    public static string LoadSuzConnectionForOrg(string inn)
    {
        // The environment-scoped key is tried first. The flat INN key is read as a fallback only
        // in production. Both lookups use one dictionary from LoadSuzConnections, which holds Sync
        // only while reading.
        var scoped = EnvironmentOrganisationKey(inn);
        var values = LoadSuzConnections();
        if (values.TryGetValue(scoped, out var scopedValue))
            return scopedValue;
        // Старый плоский ключ разрешаем только для production: в sandbox он может
        // указывать на подключение организации из боевого контура.
        if (EnvironmentMode.IsSandbox || !InputValidation.TryNormalizeInn(inn, out inn))
            return "";
        // Returns an empty string when no connection is stored under either key.
        return values.GetValueOrDefault(inn, "");
    }

    public static string LoadTopUpEmail(string inn)
    {
        // The INN is used as passed, without normalization, so load and save must receive it in
        // the same form to find the same entry.
        lock (Sync)
            return (LoadSecure<Dictionary<string, string>>(TopUpEmailsPath, "suz-topup-emails.json") ?? [])
                .GetValueOrDefault(inn, "");
    }

    public static void RememberTopUpEmail(string inn, string email)
    {
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, string>>(TopUpEmailsPath, "suz-topup-emails.json") ?? [];
            // The email is trimmed and stored even when it ends up empty.
            values[inn] = email.Trim();
            SaveSecure(TopUpEmailsPath, values);
        }
    }

    public static void RememberSuzConnection(string inn, string connection)
    {
        // Both values must normalize. The normalized GUID, not the raw connection text, is what
        // gets stored.
        if (!InputValidation.TryNormalizeInn(inn, out inn) ||
            !InputValidation.TryNormalizeGuid(connection, out var value))
        {
            throw new ArgumentException("Связка ИНН и идентификатора подключения некорректна.");
        }
        lock (Sync)
        {
            var values = LoadSuzConnections();
            // Only the scoped key is written. A legacy flat key for the same INN stays in the
            // file, but production lookups find the scoped one first.
            values[EnvironmentOrganisationKey(inn)] = value;
            SaveSecure(SuzConnectionsPath, values);
        }
    }

    public static Dictionary<string, string> LoadCertInnMap()
    {
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, string>>(CertSettingsPath, "cert-inn.json") ?? [];
            // Thumbprint keys are matched case-insensitively. Pairs with a short thumbprint or an
            // invalid INN are dropped, so callers see only valid pairs.
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                var thumbprint = InputValidation.NormalizeThumbprint(pair.Key);
                if (thumbprint.Length >= 40 && InputValidation.TryNormalizeInn(pair.Value, out var inn))
                    normalized[thumbprint] = inn;
            }

            return normalized;
        }
    }

    public static void RememberInnForCertificate(string thumbprint, string inn)
    {
        thumbprint = InputValidation.NormalizeThumbprint(thumbprint);
        if (thumbprint.Length < 40 || !InputValidation.TryNormalizeInn(inn, out inn))
            throw new ArgumentException("Для связки сертификата и ИНН нужны корректные данные.");
        lock (Sync)
        {
            // Saving this normalized map also rewrites the file in normalized form, dropping any
            // invalid pairs that were stored before.
            var values = LoadCertInnMap();
            values[thumbprint] = inn;
            SaveSecure(CertSettingsPath, values);
        }
    }

    public static void ForgetInnForCertificate(string thumbprint)
    {
        thumbprint = InputValidation.NormalizeThumbprint(thumbprint);
        lock (Sync)
        {
            var values = LoadCertInnMap();
            // The file is written only when an entry was actually removed; an unknown thumbprint
            // causes no write.
            if (values.Remove(thumbprint))
                SaveSecure(CertSettingsPath, values);
        }
    }

    // Кэш хранит имена лиц отдельно по каждому сертификату и никогда не
    // записывается в УПД. Пустые имена пропускаются.
    public static Dictionary<string, Dictionary<string, string>> LoadOrgNamesCache()
    {
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, Dictionary<string, string>>>(OrgNamesPath, "org-names.json")
                         ?? [];
            // Thumbprints shorter than 40 characters are skipped entirely. A valid thumbprint
            // whose names are all invalid is still kept, with an empty inner dictionary.
            var normalized = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                var thumbprint = InputValidation.NormalizeThumbprint(pair.Key);
                if (thumbprint.Length < 40)
                    continue;
                var names = new Dictionary<string, string>();
                foreach (var item in pair.Value)
                {
                    var name = item.Value?.Trim() ?? "";
                    if (InputValidation.TryNormalizeInn(item.Key, out var inn) && name.Length > 0)
                        names[inn] = name[..Math.Min(name.Length, 500)];
                }
                normalized[thumbprint] = names;
            }

            return normalized;
        }
    }

    public static void SaveOrgNamesCache(Dictionary<string, Dictionary<string, string>> cache)
    {
        // The cache is saved exactly as given. Normalization happens only on the next load.
        lock (Sync)
            SaveSecure(OrgNamesPath, cache);
    }

    // Данные привязаны к конкретному сертификату: для чужого ИНН или чужого набора
    // прав профиль подставляется только после явного ввода оператора.
    public static SignerProfile LoadSignerProfile(string thumbprint)
    {
        // Returns the default value when no profile is stored for the normalized thumbprint.
        thumbprint = InputValidation.NormalizeThumbprint(thumbprint);
        lock (Sync)
            return (LoadSecure<Dictionary<string, SignerProfile>>(SignerProfilesPath, "signer-profiles.json") ?? [])
                .GetValueOrDefault(thumbprint);
    }

    public static void RememberSignerProfile(string thumbprint, SignerProfile profile)
    {
        thumbprint = InputValidation.NormalizeThumbprint(thumbprint);
        if (thumbprint.Length < 40)
            throw new ArgumentException("Для включения доверенности обязательно выберите сертификат подписанта.");
        // JSON нужен для сохранения уже введённых в форму данных, но не для возможности
        // записать больше, чем допускает проверяемая формализованная схема УПД.
        profile = new SignerProfile(Clean(profile.Surname, 60), Clean(profile.Name, 60),
            Clean(profile.Patronymic, 60), Clean(profile.Position, 255));
        lock (Sync)
        {
            // A new case-insensitive dictionary is created only when nothing could be loaded.
            var values = LoadSecure<Dictionary<string, SignerProfile>>(SignerProfilesPath, "signer-profiles.json")
                         ?? new Dictionary<string, SignerProfile>(StringComparer.OrdinalIgnoreCase);
            values[thumbprint] = profile;
            SaveSecure(SignerProfilesPath, values);
        }
    }

    public static string? LoadBuyerRoute(string sellerInn, string buyerInn)
    {
        // The buyer INN goes into the key as passed, while RememberBuyerRoute stores it
        // normalized, so callers should pass the normalized form to find the route.
        var key = EnvironmentOrganisationKey(sellerInn) + "|" + buyerInn;
        lock (Sync)
            return (LoadSecure<Dictionary<string, string>>(Path.Combine(SettingsDirectory, "buyer-routes.bin"), "buyer-routes.json") ?? [])
                .GetValueOrDefault(key);
    }

    public static void RememberBuyerRoute(string sellerInn, string buyerInn, string id)
    {
        // Invalid INNs return silently, before the route id is checked.
        if (!InputValidation.TryNormalizeInn(sellerInn, out sellerInn) ||
            !InputValidation.TryNormalizeInn(buyerInn, out buyerInn))
            return;
        // The id must be one of the presets offered for this buyer; any other id throws and
        // nothing is saved.
        if (!BuyerEdoRoute.Presets(buyerInn).Any(x => x.Id == id))
            throw new ArgumentException("Маршрут не предусмотрен для выбранного получателя.");
        lock (Sync)
        {
            var path = Path.Combine(SettingsDirectory, "buyer-routes.bin");
            var values = LoadSecure<Dictionary<string, string>>(path, "buyer-routes.json") ?? [];
            values[EnvironmentOrganisationKey(sellerInn) + "|" + buyerInn] = id;
            SaveSecure(path, values);
        }
    }

    public static EdoPartyCandidate? LoadEdoParty(string inn)
    {
        if (!InputValidation.TryNormalizeInn(inn, out inn))
            return null;
        lock (Sync)
            return (LoadSecure<Dictionary<string, EdoPartyCandidate>>(EdoPartiesPath, "edo-parties.json") ?? [])
                .GetValueOrDefault(inn);
    }

    public static void RememberEdoParty(EdoPartyCandidate party)
    {
        // A party without a valid INN or with a blank address is ignored silently.
        if (!InputValidation.TryNormalizeInn(party.Inn ?? "", out var inn) || string.IsNullOrWhiteSpace(party.Address))
            return;
        // Fields are trimmed and cut to fixed lengths, and the entry is stored under the
        // normalized INN.
        var sanitized = new EdoPartyCandidate(
            inn, Clean(party.Kpp, 9), Clean(party.Name, 1000), Clean(party.EdoId, 255), Clean(party.Address, 1000));
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, EdoPartyCandidate>>(EdoPartiesPath, "edo-parties.json")
                         ?? new Dictionary<string, EdoPartyCandidate>(StringComparer.Ordinal);
            values[inn] = sanitized;
            SaveSecure(EdoPartiesPath, values);
        }
    }

    // Читаем и старые ключи без префикса среды, чтобы поддержать данные прежних версий.
    public static Dictionary<string, string> LoadOmsIdMap()
    {
        lock (Sync)
        {
            var values = LoadSecure<Dictionary<string, string>>(OmsIdPath, "oms-id.json") ?? [];
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                var key = pair.Key;
                // For a key such as "scope|1234567890", the INN is taken after the last bar. A key
                // without a bar is treated entirely as an INN.
                var inn = key.Contains('|') ? key[(key.LastIndexOf('|') + 1)..] : key;
                if (InputValidation.TryNormalizeInn(inn, out var normalizedInn) && !string.IsNullOrWhiteSpace(pair.Value))
                    normalized[key.Contains('|') ? key : normalizedInn] = Clean(pair.Value, 200);
            }

            return normalized;
        }
    }

    public static string LoadOmsIdForOrg(string inn)
    {
        var scoped = EnvironmentOrganisationKey(inn);
        var values = LoadOmsIdMap();
        if (values.TryGetValue(scoped, out var scopedValue))
            return scopedValue;
        // As with connections, the legacy flat key is used only outside sandbox mode and only for
        // a valid INN.
        if (EnvironmentMode.IsSandbox || !InputValidation.TryNormalizeInn(inn, out inn))
            return "";
        return values.GetValueOrDefault(inn, "");
    }

    public static void RememberOmsIdForOrg(string orgInn, string omsId)
    {
        if (!InputValidation.TryNormalizeInn(orgInn, out orgInn) || string.IsNullOrWhiteSpace(omsId))
            throw new ArgumentException("Номер ПВК и ИНН организации обязательны.");
        lock (Sync)
        {
            // The normalized map is saved back, so this write also removes invalid entries while
            // keeping the legacy flat keys.
            var values = LoadOmsIdMap();
            values[EnvironmentOrganisationKey(orgInn)] = Clean(omsId, 200);
            SaveSecure(OmsIdPath, values);
        }
    }

    private static string Clean(string? value, int maximumLength)
    {
        // Null becomes an empty string. The text is trimmed before cutting, so Clean("  abc  ", 2)
        // returns "ab".
        var text = value?.Trim() ?? "";
        return text[..Math.Min(text.Length, maximumLength)];
    }

    private static T? LoadSecure<T>(string path, string legacyFileName)
    {
        // When the protected file exists, its result is final. Any failure returns default without
        // falling back to the roaming copy.
        if (File.Exists(path))
        {
            try
            {
                // Приватный файл настроек намеренно компактен; ограничение не позволяет
                // разнесённой копии профиля занять память процесса.
                if (new FileInfo(path).Length > 5_000_000)
                    return default;
                var protectedValue = File.ReadAllBytes(path);
                var plain = SecureStorage.Unprotect(protectedValue);
                try
                {
                    return JsonSerializer.Deserialize<T>(plain, JsonOptions);
                }
                finally
                {
                    // The decrypted JSON is wiped whether parsing succeeds or throws.
                    Array.Clear(plain);
                }
            }
            catch
            {
                return default;
            }
        }

        // Reached only when no protected file exists. The roaming JSON copy is the only fallback.
        var legacyPath = Path.Combine(RoamingSettingsDirectory, legacyFileName);
        var legacy = LoadLegacy<T>(legacyPath);
        if (legacy is not null)
        {
            // SaveSecure runs before the delete and is not wrapped in a try, so if it throws, the
            // exception reaches the caller and the roaming file stays in place.
            SaveSecure(path, legacy);
            DeleteMigratedLegacy(legacyPath);
        }
        return legacy;
    }

    private static T? LoadLegacy<T>(string path)
    {
        // Missing files and files over 1,000,000 bytes yield default.
        if (!File.Exists(path) || new FileInfo(path).Length > 1_000_000)
            return default;
        try
        {
            // Read as UTF-8. A parse or I/O failure yields default, so a broken legacy file is
            // neither migrated nor deleted.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    private static void DeleteMigratedLegacy(string path)
    {
        // Failures to delete are ignored, so the migrated value is still returned to the caller.
        try
        {
            // Регистрации и кэш стенда могут содержать приватные идентификаторы или данные
            // проверочных лиц. Старую копию удаляем сразу после проверяемой записи в профиль.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Serializes the value, protects it, writes it to "path.new" and moves it over the target with
    /// overwrite. A failed write therefore leaves the previous file in place.
    /// </summary>
    private static void SaveSecure<T>(string path, T value)
    {
        // Created on every save, because the first write can happen before the folder exists.
        Directory.CreateDirectory(SettingsDirectory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        byte[] protectedValue;
        // The plaintext is cleared even when Protect throws.
        try { protectedValue = SecureStorage.Protect(plain); }
        finally { Array.Clear(plain); }
        var temporaryPath = path + ".new";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedValue);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            Array.Clear(protectedValue);
            // After a successful move the temporary file no longer exists. This check removes it
            // only when the write or the move failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Same protection as LoadSecure, but it allows files up to 100,000,000 bytes, accepts
    /// gzip-compressed content and has no roaming fallback.
    /// </summary>
    private static T? LoadLargeSecure<T>(string path)
    {
        if (!File.Exists(path))
            return default;
        try
        {
            if (new FileInfo(path).Length > 100_000_000L)
                return default;
            var protectedValue = File.ReadAllBytes(path);
            var plain = SecureStorage.Unprotect(protectedValue);
            Array.Clear(protectedValue);
            try
            {
                byte[] json;
                // A leading 0x1F 0x8B is the gzip signature. Content without it is parsed as plain
                // JSON, so uncompressed caches remain readable.
                if (plain.Length >= 2 && plain[0] == 0x1F && plain[1] == 0x8B)
                {
                    using var source = new MemoryStream(plain, false);
                    using var gzip = new GZipStream(source, CompressionMode.Decompress);
                    using var destination = new MemoryStream();
                    var buffer = new byte[81920];
                    var total = 0;
                    int read;
                    // Decompressed bytes are counted as they are read. Going past 250,000,000
                    // throws, which the outer catch turns into default, so a small compressed file
                    // cannot expand without limit in memory.
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        if (total > 250_000_000)
                            throw new InvalidOperationException("Распакованный кэш превышает допустимый размер.");
                        destination.Write(buffer, 0, read);
                    }
                    json = destination.ToArray();
                }
                else
                {
                    // Copying lets json and plain be cleared separately in their own finally
                    // blocks.
                    json = plain.ToArray();
                }
                try { return JsonSerializer.Deserialize<T>(json, JsonOptions); }
                finally { Array.Clear(json); }
            }
            finally
            {
                Array.Clear(plain);
            }
        }
        catch { return default; }
    }

    /// <summary>
    /// Compresses the serialized JSON with gzip at the fastest level, then protects it and replaces
    /// the file through the same ".new" write and move as SaveSecure.
    /// </summary>
    private static void SaveLargeSecure<T>(string path, T value)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        byte[] compressed;
        try
        {
            using var destination = new MemoryStream();
            // The gzip stream must be disposed before ToArray so that its final block is flushed.
            // leaveOpen keeps the memory stream usable after that.
            using (var gzip = new GZipStream(destination, CompressionLevel.Fastest, leaveOpen: true))
                gzip.Write(plain, 0, plain.Length);
            compressed = destination.ToArray();
        }
        finally { Array.Clear(plain); }

        byte[] protectedValue;
        try { protectedValue = SecureStorage.Protect(compressed); }
        finally { Array.Clear(compressed); }
        var temporaryPath = path + ".new";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedValue);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            Array.Clear(protectedValue);
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
