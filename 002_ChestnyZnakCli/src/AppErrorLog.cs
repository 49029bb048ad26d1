using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

/// <summary>
/// The program's error log (logs\errors.log in the data folder) and the short texts shown to the
/// user in place of raw exception messages.
/// </summary>
public static class AppErrorLog
{
    private static readonly object Gate = new();

    private static string LogPath => AppDataPaths.Combine("logs", "errors.log");

    private const string NoConnection = "Нет связи с сервером. Проверьте подключение к интернету и повторите попытку.";
    private const string Refused = "Сервер не принимает подключения. Повторите попытку позже.";
    private const string TimedOut = "Сервер не ответил вовремя. Проверьте подключение к интернету и повторите попытку.";
    private const string NoSecureChannel = "Не удалось установить защищённое соединение с сервером. Проверьте дату и время на компьютере, настройки прокси и антивируса.";
    private const string Canceled = "Операция отменена.";
    private const string FileBusy = "Файл открыт в другой программе. Закройте его и повторите попытку.";
    private const string AccessDenied = "Нет доступа к файлу или папке. Выберите другое место или проверьте права доступа.";
    private const string DiskFull = "Недостаточно места на диске.";
    private const string FileMissing = "Файл или папка не найдены.";

    // Technical texts of .NET and Windows (English and Russian) and their plain-Russian summary.
    private static readonly (Regex Pattern, string Text)[] Explanations =
    [
        (Words("No such host is known|Name or service not known|nodename nor servname|Этот хост неизвестен|Имя или служба не известны|Неизвестный хост"), NoConnection),
        (Words("network is unreachable|Сеть недоступна|No route to host|An existing connection was forcibly closed|Удаленный хост принудительно разорвал"), NoConnection),
        (Words("actively refused|Connection refused|отверг запрос на подключение"), Refused),
        (Words("HttpClient\\.Timeout|timed out|The operation has timed out|время ожидания|превышен(о)? тайм-?аут"), TimedOut),
        (Words("SSL connection could not be established|remote certificate is invalid|Could not establish trust relationship|Не удалось установить доверительные отношения"), NoSecureChannel),
        (Words("The operation was canceled|A task was canceled|Операция была отменена"), Canceled),
        (Words("being used by another process|Процесс не может получить доступ к файлу"), FileBusy),
        (Words("Access to the path .* is denied|Отказано в доступе"), AccessDenied),
        (Words("not enough space on the disk|No space left on device|Недостаточно места на диске"), DiskFull),
        (Words("Could not find file|Could not find a part of the path"), FileMissing),
    ];

    // The message of HttpResponseMessage.EnsureSuccessStatusCode.
    private static readonly Regex StatusCodeText = new(
        @"Response status code does not indicate success: (\d{3})", RegexOptions.CultureInvariant);

    private static Regex Words(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A short text for the user: a plain-Russian summary for common network, HTTP and file errors,
    /// else the exception's own message. Wrappers (one-exception AggregateException, reflection)
    /// are looked through, and inner exceptions are searched for a known cause.
    /// </summary>
    public static string ForUser(Exception exception)
    {
        var error = Unwrap(exception);
        switch (error)
        {
            case HttpRequestException { StatusCode: { } status }:
                return ForStatus(status);
            case TaskCanceledException { InnerException: TimeoutException }:
            case TimeoutException:
                return TimedOut;
            case UnauthorizedAccessException:
                return AccessDenied;
            case FileNotFoundException { FileName: { Length: > 0 } file }:
                return "Файл не найден: " + file;
            case IOException when (error.HResult & 0xFFFF) is 32 or 33:
                // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION.
                return FileBusy;
        }
        for (var inner = error; inner is not null; inner = inner.InnerException)
        {
            var explained = ExplainForUser(inner.Message);
            if (!ReferenceEquals(explained, inner.Message))
                return explained;
        }
        return error.Message;
    }

    /// <summary>
    /// The plain-Russian summary for a raw text that carries a known technical message; any other
    /// text is returned as it is (the same instance).
    /// </summary>
    public static string ExplainForUser(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var status = StatusCodeText.Match(text);
        if (status.Success)
            return ForStatus((HttpStatusCode)int.Parse(status.Groups[1].Value));
        foreach (var (pattern, explanation) in Explanations)
        {
            if (pattern.IsMatch(text))
                return explanation;
        }
        return text;
    }

    /// <summary>Appends the exception with its context to the log. Never throws.</summary>
    public static void Write(Exception exception, string context) =>
        Append(context + Environment.NewLine + exception);

    /// <summary>Appends a message (the caption or operation as its category) to the log. Never throws.</summary>
    public static void WriteMessage(string category, string message) =>
        Append(category + ": " + message);

    private static void Append(string entry)
    {
        try
        {
            var text = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {entry}{Environment.NewLine}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, text);
            }
        }
        catch
        {
            // Logging must never break the action that failed.
        }
    }

    private static Exception Unwrap(Exception exception)
    {
        while (true)
        {
            switch (exception)
            {
                case AggregateException { InnerExceptions.Count: 1 } aggregate:
                    exception = aggregate.InnerExceptions[0];
                    continue;
                case TargetInvocationException { InnerException: { } inner }:
                    exception = inner;
                    continue;
                default:
                    return exception;
            }
        }
    }

    private static string ForStatus(HttpStatusCode status) => (int)status switch
    {
        400 => "Сервер отклонил запрос (400). Проверьте введённые данные.",
        401 => "Сервер не принял авторизацию (401). Подключитесь заново.",
        403 => "Доступ запрещён (403): у сертификата или организации нет прав на эту операцию.",
        404 => "Сервер не нашёл запрошенные данные (404).",
        429 => "Слишком много запросов (429). Подождите немного и повторите попытку.",
        >= 500 => $"Сервер временно недоступен ({(int)status}). Повторите попытку позже.",
        _ => $"Сервер вернул ошибку {(int)status}.",
    };
}
