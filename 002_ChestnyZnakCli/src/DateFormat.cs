using System.Globalization;

namespace ChestnyZnakCli;

/// <summary>
/// Единый русский формат дат: ДД.ММ.ГГГГ ЧЧ:ММ:СС в местном времени.
/// Сервер отдаёт ISO с offset/Z; для фильтра periodStartFrom/periodEndTo дата передаётся в ISO.
/// </summary>
public static class DateFormat
{
    public const string DatePattern = "dd.MM.yyyy";
    public const string DateTimePattern = "dd.MM.yyyy HH:mm:ss";

    /// <summary>Перевод ISO-строки с offset/Z в местный русский формат; пустое и нераспознанное — как есть.</summary>
    public static string ToRuDateTime(string? iso)
    {
        if (string.IsNullOrEmpty(iso))
        {
            return "";
        }
        // AdjustToUniversal normalises the offset; ToLocalTime then converts to the machine's
        // zone, so a value like 2024-01-01T00:00:00Z shows the local clock time.
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
        {
            // The invariant culture keeps the dots and colons from the pattern regardless of the
            // system locale.
            return parsed.ToLocalTime().ToString(DateTimePattern, CultureInfo.InvariantCulture);
        }
        return iso;
    }

    /// <summary>Только дата из ISO в местном времени.</summary>
    public static string ToRuDate(string? iso)
    {
        if (string.IsNullOrEmpty(iso))
        {
            return "";
        }
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed))
        {
            return parsed.ToLocalTime().ToString(DatePattern, CultureInfo.InvariantCulture);
        }
        return iso;
    }

    /// <summary>Начало дня в ISO: 2026-07-17T00:00:00. Для фильтра periodStartFrom.</summary>
    public static string ToApiStartOfDay(DateTime date)
    {
        // No offset is added, so the server reads this time in whatever zone it assumes for values
        // without one.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "T00:00:00";
    }

    /// <summary>Конец дня в ISO: 2026-07-17T23:59:59. Для фильтра periodEndTo.</summary>
    public static string ToApiEndOfDay(DateTime date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "T23:59:59";
    }

    /// <summary>Дата и время из UNIX-времени в секундах в местном времени.</summary>
    public static string FromUnixSeconds(long? seconds)
    {
        // Zero and negative values are treated as missing, so the 1970 epoch itself is never
        // shown.
        if (seconds is null or <= 0)
        {
            return "";
        }
        try
        {
            DateTimeOffset dateTime = DateTimeOffset.FromUnixTimeSeconds(seconds.Value).ToLocalTime();
            return dateTime.ToString(DateTimePattern, CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }
}
